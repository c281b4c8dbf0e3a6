using System;
using System.Collections.Generic;

using Base;

namespace Eldelin
{
   /// <summary>
   /// Dispatches a push body {"service": S, "command": C, "data": {...}} to the handler
   /// registered for S and C.
   /// </summary>
   public class PushCommands
   {
      public static readonly PushCommands Instance = new PushCommands();

      private Dictionary<string, Action<JDictionary>> _handlers = new Dictionary<string, Action<JDictionary>>();

      public void Register(string service, string name, string doc, Action<JDictionary> handler)
      {
         lock(_handlers)
            _handlers[service + "/" + name] = handler;
      }

      public void Dispatch(JDictionary body)
      {
         object service, command, data;
         body.TryGetValue("service", out service);
         body.TryGetValue("command", out command);
         body.TryGetValue("data", out data);
         Action<JDictionary> handler;
         lock(_handlers)
            _handlers.TryGetValue(service + "/" + command, out handler);
         if(handler == null)
         {
            Log.WriteWarning($"[push] unknown push command {service}/{command}");
            return;
         }
         Log.WriteTrace("[push] dispatching {0}/{1}", service, command);
         handler((data as JDictionary) ?? new JDictionary());
      }
   }

   public static class ZalsabexPushCommonHelpers
   {
      /// <summary>
      /// A path part safe inside a zip entry name: '\\' made '/', no "..", no leading '/'.
      /// </summary>
      public static string CleanPath(string text)
      {
         var parts = new List<string>();
         foreach(string p in (text ?? "").Replace('\\', '/').Split('/'))
            if(p != "" && p != "." && p != "..")
               parts.Add(p);
         return string.Join("/", parts);
      }

      public static void InitInstance(ZalsabexPush push)
      {
         push.Pushed += PushCommands.Instance.Dispatch;
      }
   }

   public class RemoteSupportCommand
   {
      public Action<Zalsabex.Moo.MooRequestContext, Zalsabex.Moo.MooMessage> Action { get; private set; }

      public RemoteSupportCommand(Action<Zalsabex.Moo.MooRequestContext, Zalsabex.Moo.MooMessage> action)
      {
         Action = action;
      }
   }

   public class RemoteSupportCommands
   {
      public static readonly RemoteSupportCommands Instance = new RemoteSupportCommands();

      private Dictionary<string, RemoteSupportCommand> _commands = new Dictionary<string, RemoteSupportCommand>();

      public void Register(string name, Action<Zalsabex.Moo.MooRequestContext, Zalsabex.Moo.MooMessage> action)
      {
         lock(_commands)
            _commands[name] = new RemoteSupportCommand(action);
      }

      public RemoteSupportCommand Get(string name)
      {
         RemoteSupportCommand c;
         lock(_commands)
            return _commands.TryGetValue(name, out c) ? c : null;
      }
   }
}

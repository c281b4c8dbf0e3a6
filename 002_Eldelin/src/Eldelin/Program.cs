using System;
using System.Threading;

using Base;
using Zalsabex.Exceptions;

namespace Eldelin
{
   public static class Program
   {
      public static void Main(string[] args)
      {
         EldelinCommandLine.Init(args);
         Log.IsLoggingToConsole = true;
         UnhandledExceptionManager.Init(null, info => Log.WriteError("Unhandled exception:\n" + info));

         RealTime.Initialize();
         Client.ClientSupport.Init(true);

         string deviceId = DeviceMap.Instance.UploadId;
         Log.WriteDebug("push device id: eldelin/" + deviceId);
         ZalsabexPush.InitInstanceInternal("eldelin", deviceId, Debug.Source + " " + Debug.Version);
         ZalsabexPushCommonHelpers.InitInstance(ZalsabexPush.Instance);
         ZalsabexPush.Instance.Start();

         RemoteSupportCommands.Instance.Register("system_info", (cx, msg) =>
            cx.Complete("Success", new JDictionary { { "system_info", RemoteSupport.GetSystemInfo() } }));
         string url = EldelinCommandLine.Get("remotesupport");
         if(!string.IsNullOrEmpty(url))
            new RemoteSupport(url);

         Thread.Sleep(Timeout.Infinite);
      }
   }
}

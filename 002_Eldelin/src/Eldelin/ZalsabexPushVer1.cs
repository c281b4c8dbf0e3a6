using System;
using System.Collections.Generic;
using System.Threading;

using Base;

namespace Eldelin
{
   /// <summary>
   /// The push connection when the bit zalsabex.broker.push_ver_2 is false: it long-polls
   /// GET &lt;pushurl&gt;?deviceid=&lt;id&gt;, which answers {"messages": [body, ...]}.
   /// </summary>
   public class ZalsabexPushVer1 : ZalsabexPush
   {
      CancellationTokenSource _ctok_source = new CancellationTokenSource();

      public ZalsabexPushVer1(string deviceid, string info)
      {
         _Init(deviceid, info, EldelinCommandLine.Get("pushurl") ?? "https://push.example/1/poll");
      }

      public override void Start(int delay_in_ms = 0)
      {
         _Start(delay_in_ms, Go);
      }

      public void Stop()
      {
         _Stop(_ctok_source);
      }

      private void ReGo()
      {
         _ReGo(Go, 1);
      }

      private async void Go()
      {
         long enabled;
         lock(_lock)
         {
            // A leftover version 2 timer firing on this instance must not poll.
            if(PushVersion == 2)
               return;
            if((_enabled % 2) == 0)
               return;
            enabled = _enabled;
            _inprogress = false;
         }

         try
         {
            while(true)
            {
               var reqParams = new EasyHttp.Params
                  {
                     Url = _pushconnurl,
                     UrlQueryString = new Dictionary<string, string> { { "deviceid", _device_id } },
                     TimeOut = TimeSpan.FromMilliseconds(_pushtimeout),
                     UserAgent = UserAgentStrings.ZalsabexInternal
                  };
               using(var hres = await EasyHttp.GetAsync(reqParams))
               {
                  if(hres.StatusCode != 200)
                  {
                     Log.WriteWarning($"[push1] poll failed ({_pushconnurl}) with status code: {hres.StatusCode}");
                     break;
                  }
                  _retries = 1;
                  // Messages the server handed to this poll are delivered even if a Stop came
                  // meanwhile: the server gives them to no one else.
                  foreach(object body in (JList)(await hres.GetJDictionaryAsync())["messages"])
                     PushedEvent.Invoke(handler => handler((JDictionary)body));
               }
               lock(_lock)
                  if(enabled != _enabled)
                     return;
            }
         }
         catch(Exception e)
         {
            Log.WriteWarning("[push1] error while polling: " + e.Message);
         }
         lock(_lock)
            if(enabled != _enabled)
               return;
         ReGo();
      }
   }
}

/*
 * Keeps a push connection to a server and raises Pushed with each decoded message body. The static
 * Instance holds either the version-1 or the version-2 client, chosen by a bit that defaults to
 * version 2. When the bit changes, the current client is stopped, and a new client of the other
 * kind takes its device id and cached info and starts after a random delay. The base class keeps
 * the shared start, stop and retry state under _lock: _Start schedules a go action, _Stop
 * invalidates it, and _ReGo reschedules it with a growing random delay. The version-2 client gets
 * a websocket address over HTTP, subscribes with its device id, acknowledges each message by id,
 * and calls ReGo whenever the socket closes or fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.WebSockets;

using System.IO;
using System.Text;

using Base;
using Eldelin.JSONExtensions;

namespace Eldelin
{
   public class ZalsabexPush
   {
      protected string _pushconnurl;
      /// <summary>
      /// Every start or stop changes this value, so a start scheduled before a stop finds a
      /// different number when it fires and is dropped.
      /// </summary>
      protected long _enabled;       // odd/even for if we're enabled
      /// <summary>
      /// Set when a retry is scheduled, so further ReGo calls are ignored. It is cleared before
      /// connecting, on a failed endpoint request and on _Stop.
      /// </summary>
      protected bool _inprogress;
      protected Random _r = new Random();
      /// <summary>
      /// Multiplier for the retry delay range. It goes up on each retry, back to 1 after a
      /// successful subscribe, and to 0 when reachability changes.
      /// </summary>
      protected int _retries = 1;
      protected string _device_id;
      protected string _cache_myinfo;
      protected string _cache_neighbors;

      /// <summary>
      /// Base of the retry delay range in milliseconds, overridden by the command line and by the
      /// push manager's reconnectDelayMs.
      /// </summary>
      protected int _pushtimeout = 100000;
      protected object _lock = new Object();
      /// <summary>
      /// When true, _Start, _Stop and _ReGo return at once, so no connection is made.
      /// </summary>
      protected bool _nopush;

      public static ZalsabexPush Instance;

      /// <summary>
      /// Is 1 or 2 once an instance exists. Go checks it, so a version-2 client left behind after a
      /// switch to version 1 does nothing.
      /// </summary>
      public static int PushVersion = 0;
      private static ZalsabexPushVer1 InstanceV1;
      private static ZalsabexPushVer2 InstanceV2;

      private static Bit _versionTwoBit;

      /// <summary>
      /// Must run before Instance is used. The bit defaults to true, so version 2 is chosen unless
      /// the bit is false. The device id is type and id joined by a slash.
      /// </summary>
      public static void InitInstanceInternal(string type, string id, string info)
      {
         _versionTwoBit = Bits.Get("zalsabex.broker.push_ver_2");
         _versionTwoBit.Changed += ev_push_version_bits_changed;

         string device_id = type + "/" + id;

         if(_versionTwoBit.GetBool(true))
         {
            InstanceV2 = new ZalsabexPushVer2(device_id, info);
            Instance = InstanceV2;
            PushVersion = 2;
         }
         else
         {
            // A version-1 client from an earlier call is stopped before it is replaced.
            if(InstanceV1 != null)
               InstanceV1.Stop();
            InstanceV1 = new ZalsabexPushVer1(device_id, info);
            Instance = InstanceV1;
            PushVersion = 1;
         }
      }

      protected CallingThreadEvent<Action<JDictionary>> PushedEvent = new CallingThreadEvent<Action<JDictionary>>();
      public event Action<JDictionary> Pushed {
         add    { PushedEvent.Add(value); }
         remove { PushedEvent.Remove(value); }
      }

      /// <summary>
      /// On the base class this forwards to whichever static instance is current; ZalsabexPushVer2
      /// overrides it.
      /// </summary>
      public virtual void Start(int delay_in_ms = 0)
      {
         if(Instance == InstanceV1)
            InstanceV1.Start(delay_in_ms);
         if(Instance == InstanceV2)
            InstanceV2.Start(delay_in_ms);
      }

      protected void _Init(string deviceid, string info, string pushconnurl)
      {
         _device_id = deviceid;
         _cache_myinfo = info;
         _pushconnurl = pushconnurl;
         _nopush = EldelinCommandLine.Get("nopush") == "1";
         // Convert.ToInt32 throws if pushtimeoutms is not an integer.
         _pushtimeout = Convert.ToInt32(EldelinCommandLine.Get("pushtimeoutms") ?? "100000");

         Bits.SetMyInfo("pushid", _device_id);
      }

      /// <summary>
      /// Runs go only if nothing stops or starts the client during the delay. Example: _enabled is
      /// 0, so e is 0. If _Stop runs before the timer fires, _enabled becomes 2 and the check
      /// fails; otherwise _enabled becomes 1 and go runs under the lock.
      /// </summary>
      protected void _Start(int delay_in_ms, Action go)
      {
         if(_nopush)
            return;

         lock(_lock)
         {
            // If two starts are queued while the value is even, the first to fire makes it odd,
            // and the second sees a mismatch and is dropped.
            if((_enabled % 2) == 0)
            {
               long e = _enabled;      // copy out the # of disables we've had
               CallingThread.Current.DoThreadPoolWork(cx =>
               {
                  CallingThread.Current.AddOneShotTimer(delay_in_ms, () =>
                  {
                     lock(_lock)
                     {
                        if(e == _enabled) {
                           _enabled++;
                           go();
                        }
                     }
                  });
               });
            }
         }
      }

      /// <summary>
      /// An odd value becomes even (1 to 2). An even value goes up by 2 (2 to 4), so it stays
      /// stopped but still invalidates any start waiting on the old value.
      /// </summary>
      protected void _Stop(CancellationTokenSource ctok_source)
      {
         if(_nopush)
            return;

         lock(_lock)   // make sure we don't come in and mess things up
         {
            ctok_source.Cancel();
            _inprogress = false;

            if((_enabled % 2) == 1) {
               _enabled++;
               return; // don't clear retries, so we  don't really retry harder (so we don't look like a zombie)
            }

            _enabled += 2;
         }
      }

      /// <summary>
      /// Schedules go after a random delay in [0, _pushtimeout × _retries), then raises _retries.
      /// With the default of 100000, the first retry waits under 100 s and the second under 200 s.
      /// After a reachability change sets _retries to 0, Random.Next(0) returns 0 and the retry
      /// runs at once.
      /// </summary>
      protected void _ReGo(Action go, int version)
      {
         if(_inprogress)
            return;
         if(_nopush)
            return;

         lock(_lock)   // make sure we don't come in and mess things up
         {
            var timeout = _r.Next(_pushtimeout * _retries++);

            // Only the active version logs, so retries from a replaced client stay quiet.
            if (PushVersion == version)
            {
               Log.WriteTrace("[push{0}] retrying connection in {1}ms", version, timeout);
            }

            // Stays true until ConnectToPush, a failed endpoint request or _Stop clears it, so
            // scheduled retries do not pile up.
            _inprogress = true;
            CallingThread.Current.AddOneShotTimer(timeout, go);
         }
      }

      private static void ev_push_version_bits_changed(Bit bit)
      {
         Log.WriteDebug($"[push] Push version bit has changed to {bit.GetBool(true)}");
         // Random.Next(10000) delays the new client's start by 0 to 9999 ms.
         var connect_in = new Random().Next(10000);

         // Tear down whatever push shenanigans are in progress
         if(Instance == InstanceV1)
            InstanceV1.Stop();
         if(Instance == InstanceV2)
            InstanceV2.Stop();

         if(_versionTwoBit.GetBool(true))
         {
            Log.WriteDebug($"[push2] Push2 connecting in {connect_in}ms");
            // The new client reuses the old instance's device id and cached info.
            InstanceV2 = new ZalsabexPushVer2(Instance._device_id, Instance._cache_myinfo);
            Instance = InstanceV2;
            PushVersion = 2;
            InstanceV2.Start(connect_in);
         }
         else
         {
            Log.WriteDebug($"[push1] Push connecting in {connect_in}ms");
            InstanceV1 = new ZalsabexPushVer1(Instance._device_id, Instance._cache_myinfo);
            Instance = InstanceV1;
            PushVersion = 1;
            InstanceV1.Start(connect_in);
         }

         ZalsabexPushCommonHelpers.InitInstance(Instance);
      }
   }

   public class ZalsabexPushVer2 : ZalsabexPush
   {
      /// <summary>
      /// Replaced by a new token source and socket each time Go gets an address; Stop cancels
      /// whichever source is current.
      /// </summary>
      CancellationTokenSource _ctok_source;
      ClientWebSocket _websocket;

      public ZalsabexPushVer2(string deviceid, string info)
      {
         _Init(deviceid, info, EldelinCommandLine.Get("push2url") ?? "https://push-manager.example/1/connect");
         _ctok_source = new CancellationTokenSource();

         // If a websocket can't be created, _nopush turns Start, Stop and retries into no-ops for
         // this instance.
         try
         {
            _websocket = new ClientWebSocket();
         }
         catch(PlatformNotSupportedException)
         {
            Log.WriteWarning("Platform does not support websockets for push connection. Disabling push.");
            _nopush = true;
         }
         catch(Exception e)
         {
            Log.WriteWarning("Exception creating websocket for push connection. Disabling push: " + e.Message);
            _nopush = true;
         }

         // Any reachability change sets _retries to 0, so the retry it triggers fires immediately.
         // ReGo still does nothing if a retry is already pending.
         NetworkReachability.Instance.ReachabilityChanged += (status) =>
         {
            if(_nopush)
               return;

            lock(_lock)   // make sure we don't come in and mess things up
               _retries = 0;

            ReGo();
         };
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
         _ReGo(Go, 2);
      }

      /// <summary>
      /// Proceeds only while this client is enabled and version 2 is active. It cancels the
      /// previous connection's token so that connection's receive loop ends before a new socket is
      /// made.
      /// </summary>
      private void Go()
      {
         lock(_lock)   // make sure we don't come in and mess things up
         {
            if(PushVersion == 1)
               return;

            if((_enabled % 2) == 0)
               return;
            if(!_ctok_source.IsCancellationRequested)
               _ctok_source.Cancel();
         }

         GetEndPoint(ws_url =>
         {
            // A null address means the request failed and _inprogress was cleared, so this retry
            // is not skipped.
            if(ws_url == null)
            {
               ReGo();
               return;
            }

            _ctok_source = new CancellationTokenSource();
            _websocket = new ClientWebSocket();
            ConnectToPush(ws_url);
         });
      }

      /// <summary>
      /// Calls cb with the address from a 200 response, or with null on any other status or a parse
      /// failure. reconnectDelayMs replaces the retry base used by later ReGo calls.
      /// </summary>
      private async void GetEndPoint(Action<Uri> cb)
      {
         string url;

         lock(_lock)
            url = _pushconnurl;

         var reqParams = new EasyHttp.Params
            {
               Url = url,
               TimeOut = TimeSpan.FromSeconds(10),
               UserAgent = UserAgentStrings.ZalsabexInternal
            };
         using(var hres = await EasyHttp.GetAsync(reqParams))
         {
            Uri ws_uri = null;
            try
            {
               if(hres.StatusCode == 200)
               {
                  JDictionary j = await hres.GetJDictionaryAsync();
                  ws_uri = new Uri(j.GetString("address"));
                  _pushtimeout = j.GetInt("reconnectDelayMs");
                  Log.WriteDebug($"[push2] push connector url received from push manager: {ws_uri}");
               }
               else
               {
                  _inprogress = false;
                  Log.WriteWarning($"[push2] request to push manager failed ({url}) with status code: {hres.StatusCode}");
               }
            }
            catch(Exception e)
            {
               _inprogress = false;
               Log.WriteWarning("[push2] request to push manager failed (" + url + "): " + e.Message);
            }
            cb(ws_uri);
         }
      }

      /// <summary>
      /// Both a normal close and any exception end in ReGo, including cancellation from Stop or Go.
      /// After a Stop, the retry's Go returns at once because _enabled is even.
      /// </summary>
      private async void ConnectToPush(Uri ws_url)
      {
         try
         {
            string subscribe = new JDictionary
               {
                  { "type", "subscribe" },
                  { "data", new JDictionary { { "deviceId", _device_id } } }
               }.ToOneLine();

            using(var ws = _websocket)
            {
               // Clears the pending flag before connecting, so a failure here schedules a retry.
               _inprogress = false;
               Log.WriteTrace("[push2] connecting to push2 connector at {0}", ws_url);
               await ws.ConnectAsync(ws_url, _ctok_source.Token);
               if(ws.State == WebSocketState.Open)
               {
                  await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(subscribe)), WebSocketMessageType.Binary, true, _ctok_source.Token);
                  Log.WriteTrace("[push2] connected to push2 connector at {0}", ws_url);
                  // A successful subscribe resets the multiplier, so the next reconnect draws its
                  // delay from the base range.
                  _retries = 1;

                  while(ws.State == WebSocketState.Open)
                  {
                     JDictionary msg = null;
                     using(var ms = new MemoryStream())
                     {
                        var seg = new ArraySegment<byte>(new byte[1024]);
                        WebSocketReceiveResult res;
                        do
                        {
                           res = await ws.ReceiveAsync(seg, _ctok_source.Token);
                           // Chunks of up to 1024 bytes are appended until EndOfMessage, so a long
                           // message is read whole.
                           ms.Write(seg.Array, seg.Offset, res.Count);
                        }
                        while(!res.EndOfMessage);

                        // GetBuffer can be longer than the written data, so only ms.Length bytes
                        // are decoded.
                        msg = (JDictionary)JSON.JsonDecode(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                     }
                     if(msg.GetString("type") == "message") {
                        // The data field is itself a JSON string holding messageId and body, and
                        // body is a further JSON string, so each is decoded again.
                        var messageid = JSON.JsonDecode(msg.GetString("data")).GetString("messageId");
                        try
                        {
                           var body = (JDictionary)JSON.JsonDecode(JSON.JsonDecode(msg.GetString("data")).GetString("body"));
                           PushedEvent.Invoke(handler =>
                              {
                                 handler(body);
                              });
                        }
                        catch(Exception e)
                        {
                           // A bad body or a throwing handler is only logged, so the message is
                           // still acknowledged.
                           Log.WriteWarning("Error processing push message: " + e.Message);
                        }
                        // A message without a messageId is delivered but not acknowledged. Frames
                        // whose type is not "message" are ignored.
                        if (messageid != null)
                        {
                           // Send ACK (type "ackMessage", data.messageId of previous "message", body empty)
                           string ack = new JDictionary
                                           {
                                             { "type", "ackMessage" },
                                             { "data", new JDictionary { { "messageId", messageid } } }
                                           }.ToOneLine();
                           await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(ack)), WebSocketMessageType.Binary, true, _ctok_source.Token);
                        }
                     }
                  }
               }
            }

            // this means the stream was closed
            // in this case we start over and see what we get back
            // same as the error case, though we should delay a second or two
            Log.WriteTrace("[push2] websocket state no longer open. restarting connection...");
            ReGo();
         }
         catch(Exception e)
         {
            // this means we got some sort of error from the client
            // we should restart everything
            Log.WriteTrace("[push2] exception thrown. restarting connection ({0})", e.Message);
            ReGo();
         }
      }
   }
}

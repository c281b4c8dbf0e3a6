using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Base;

namespace Eldelin
{
   /// <summary>
   /// This class provides utility functions to obtain roughly the current time using a time/date
   /// server.
   /// </summary>
   public static class RealTime
   {
      /// <summary>
      /// Added to DateTime.UtcNow and DateTime.Now on every read; positive means the local clock is
      /// behind the server.
      /// </summary>
      private static double _skew = 0.0; // in milliseconds
      private static bool _gotNetworkTime = false; // whether or not we have successfully retrieved the time from a network server
      private static bool _fetchingTime = false; // whether or not we are currently fetching the time that we will calculate clock skew from
      private static object _skewUpdateLock = new object(); // mutex to allow only one fetch attempt at a time, and to lock updates to _skew
      private static DateTime? _lastNetworkTimeCheck = null; // the last time we successfully checked the network time
      private static Timer _updateTimer = null;
      private static int _updateFrequencySeconds = 6 * 3600;
      /// <summary>
      /// Read once at type load; when set, every getter returns the raw system clock and the skew
      /// is ignored.
      /// </summary>
      private static bool _useSystemTime = new EldelinSettings("use_system_time").Exists;
      private static readonly DateTime __epoch = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

      /// <summary>
      /// Initializes the <see cref="RealTime"/>  Initialize must be called once before calling UtcNow.
      /// </summary>
      public static void Initialize()
      {
         // Seeds the skew from the last stored measurement so readings are corrected before the
         // first network fetch finishes.
         if(EldelinRegistry.Get("Client", "clockskew").Exists)
            _skew = EldelinRegistry.Get("Client", "clockskew").Double;

         SystemNotification.Instance.TimeChanged += _TimeChanged;
         // Regaining connectivity triggers a fetch only if the last successful check is older than
         // the update period.
         NetworkReachability.Instance.ReachabilityChanged += (NetworkReachability reachability) =>
         {
            if(reachability.Status == NetworkReachability.NetworkStatus.Reachable)
               _UpdateIfOutdated();
         };
         _FetchTimeFromServerInBackground(null);
         // One-shot timer fired one second past the update period; each successful fetch re-arms
         // it, so it behaves as a repeating check.
         _updateTimer = new Timer(_ =>_UpdateIfOutdated(), null, (1 + _updateFrequencySeconds) * 1000, Timeout.Infinite);
      }

      /// <summary>
      /// Gets the current system UTC time, corrected with the known clock skew
      /// </summary>
      /// <value>The UTC time, aligned with a known time server</value>
      public static DateTime UtcNow
      {
         get
         {
            // The skew is applied to local time too, so Now and UtcNow stay consistent with each
            // other.
            if(!_useSystemTime)
               return DateTime.UtcNow.AddMilliseconds(_skew);
            return DateTime.UtcNow;
         }
      }

      public static DateTime Now
      {
         get
         {
            if(!_useSystemTime)
               return DateTime.Now.AddMilliseconds(_skew);
            return DateTime.Now;
         }
      }

      public static long UnixNow
      {
         get
         {
            // Whole seconds since the Unix epoch; the cast truncates toward zero, so 12.9 seconds
            // becomes 12.
            return (long) (UtcNow - __epoch).TotalSeconds;
         }
      }

      /// <summary>
      /// Gets the current UTC time. If the known clock skew is outdated, the time is first
      /// fetched from a network time server.
      /// </summary>
      /// <param name="timeout_ms">The timeout in milliseconds to wait for the network time.
      /// On timeout, the callback will be invoked with Status.NetworkTimeout. Pass -1 to
      /// wait without a timeout.</param>
      /// <param name="cbResult">The callback that will get Base.Result of type DateTime.</param>
      public static void GetUtcNowSafe(int timeout_ms, ResultCallback<DateTime> cbResult)
      {
         // Captured by the timer and the worker closures; whichever runs first decides which
         // callback result the caller sees.
         bool finished = false;
         bool aborted = false;
         if(_useSystemTime)
         {
            cbResult(DateTime.UtcNow);
            return;
         }
         // This thread will sit and wait for the network thread to return within a while loop
         // This gives the timeout_ms functionality (although a bit redundantly) because we don't
         // need to know when the network thread has returned, just to see if its state has changed.
         if(timeout_ms != -1)
            CallingThread.Current.AddOneShotTimer(timeout_ms, () =>
                                                  {
                                                     // The fetch already reported, so the timeout must
                                                     // not deliver a second result.
                                                     if(finished) return;
                                                     aborted = true;
                                                     cbResult(Status.NetworkTimeout);
                                                  });
         CallingThread.Current.DoThreadPoolWork(cx =>
         {
            // A recent measurement is reused without touching the network.
            if(_TimeIsValid())
            {
               finished = true;
               cx.Post(() =>
               {
                  cbResult(DateTime.UtcNow.AddMilliseconds(_skew));
               });
               return;
            }

            bool fetchingTimeLast;
            lock(_skewUpdateLock)
               fetchingTimeLast = _fetchingTime;

            // Only one fetch may run at a time; if another is in flight, this call polls its
            // outcome instead of starting its own.
            if(!fetchingTimeLast)
            {
               _FetchTimeFromServer(result => {
                  finished = true;
                  if(aborted)
                     return;
                  if(result.IsSuccess)
                  {
                     cx.Post(() =>
                     {
                        cbResult(DateTime.UtcNow.AddMilliseconds(_skew));
                     });
                  }
                  else
                  {
                     cx.Post(() => {
                        cbResult(result.Status);
                     });
                  }
               });
               return;
            }

            bool gotNetworkTime = false;
            // Polls every 50 ms until the other fetch reports or the timeout flag is set; with
            // timeout_ms of -1 only the fetch can end the loop.
            while(!gotNetworkTime && !aborted && fetchingTimeLast)
            {
               Thread.Sleep(50);
               lock(_skewUpdateLock)
               {
                  gotNetworkTime = _gotNetworkTime;
                  fetchingTimeLast = _fetchingTime;
               }
            }
            finished = true;
            // An aborted wait posts nothing, because the timeout callback has already answered.
            if(gotNetworkTime && !aborted)
               cx.Post(() =>
               {
                  cbResult(DateTime.UtcNow.AddMilliseconds(_skew));
               });
            else if(!aborted)
               cx.Post(() =>
               {
                  cbResult(Status.NetworkError);
               });
         });
      }

      private static bool _TimeIsValid()
      {
         // The age is measured with the corrected clock, the same clock used to stamp
         // _lastNetworkTimeCheck.
         lock(_skewUpdateLock)
            return _lastNetworkTimeCheck == null
               ? false
               : (UtcNow - _lastNetworkTimeCheck) < new TimeSpan (0, 0, _updateFrequencySeconds);
      }

      /// <summary>
      /// After a system clock change the old skew no longer applies, so it is reset to zero and
      /// remeasured.
      /// </summary>
      private static void _TimeChanged()
      {
         lock(_skewUpdateLock)
         {
            if(!_fetchingTime)
            {
               // Until the new fetch completes, corrected time equals system time.
               _UpdateSkew(0);
               _FetchTimeFromServerInBackground(null);
            }
         }
      }

      private static void _UpdateIfOutdated()
      {
         CallingThread.Current.DoThreadPoolWork(cx =>
         {
            if(!_TimeIsValid()) {
               _FetchTimeFromServer(null);
            }
         });
      }

      private static void _FetchTimeFromServerInBackground(ResultCallback<double> cb)
      {
         CallingThread.Current.DoThreadPoolWork(cx =>
         {
            // The result is posted back to the thread that started the fetch, so cb runs there
            // rather than on the pool thread.
            _FetchTimeFromServer(cb == null ? null : result => cx.Post(() => cb(result)));
         });
      }

      private static void _FetchTimeFromServer(ResultCallback<double> cb)
      {
         // Checking and setting the flag under the lock lets only one caller proceed; the early
         // return comes before the try, so only the caller that set the flag clears it.
         lock(_skewUpdateLock)
         {
            if(_fetchingTime)
               return;
            _fetchingTime = true;
         }
         try
         {
            Debug.WriteTrace("[realtime] fetching time from NTP server");
            // NTP message size - 16 bytes of the digest (RFC 2030)
            var ntpData = new byte[48];
            //Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)
            // Only the first resolved address is tried.
            var addresses = Dns.GetHostEntry(EldelinCommandLine.Get("ntpserver") ?? "pool.ntp.org").AddressList;
            if (addresses == null || addresses.Length == 0)
            {
               Debug.WriteWarning("[realtime] failed to look up address");
               if (cb != null)
               {
                  _gotNetworkTime = false;
                  _fetchingTime = false;
                  cb(Status.NetworkError);
               }
               return;
            }
            // Port 123 is the standard NTP port.
            var ipEndPoint = new IPEndPoint(addresses[0], 123);
            using(var s = new Socket(ipEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
               // A lost UDP reply makes Receive throw after 5 seconds, which is handled as a
               // network error.
               s.ReceiveTimeout = 5000;
               s.SendTimeout = 5000;
               s.Connect(ipEndPoint);
               for (int i = 1; i < ntpData.Length; i++)
                  ntpData[i] = 0; // zero down the rest of the packet
               s.Send(ntpData);
               s.Receive(ntpData);
               // Bytes 40 to 47 of the reply hold the server transmit timestamp: 32 bits of
               // seconds and 32 bits of fraction, big-endian, counted from 1900.
               byte offsetTransmitTime = 40;
               ulong intPart = 0;
               ulong fractPart = 0;
               for (var i = 0; i <= 3; i++)
                  intPart = 256UL * intPart + ntpData[offsetTransmitTime + i];
               for (var i = 4; i <= 7; i++)
                  fractPart = 256UL * fractPart + ntpData[offsetTransmitTime + i];
               // The fraction is scaled from 1/2^32 units to milliseconds, so 0x80000000 adds 500
               // ms.
               var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000UL);
               var networkDateTime = (new System.DateTime(1900, 1, 1)).AddMilliseconds((long)milliseconds);
               TimeSpan skew;
               // Replies earlier than this many milliseconds after 1900 are treated as bogus and
               // raise an error, leaving the stored skew unchanged.
               if(milliseconds < 3619878507543)
               {
                  Debug.WriteTrace("[realtime] Got invalid time from NTP: {0} ({1}ms)", networkDateTime, milliseconds);
                  throw new Exception("Got nonsense time from NTP");
               }
               else {
                  Debug.WriteTrace("[realtime] Got time from NTP: {0} UTC ({1}ms)", networkDateTime, milliseconds);
               }
               lock(_skewUpdateLock)
               {
                  // Stored as network time minus local UTC, so adding the skew to local time gives
                  // network time.
                  skew = networkDateTime - DateTime.UtcNow;
                  _UpdateSkew(skew.TotalMilliseconds);

                  Debug.WriteTrace("[realtime] Updated clock skew to {0} ({1}ms)", skew, skew.TotalMilliseconds);
                  _gotNetworkTime = true;
                  _fetchingTime = false;
                  // Stamped after the skew is updated, so the freshness check uses the new
                  // correction.
                  _lastNetworkTimeCheck = UtcNow;

                  // Pushes the next scheduled check one full period past this successful fetch.
                  _updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                  _updateTimer.Change((1 + _updateFrequencySeconds) * 1000, Timeout.Infinite);
               }
               if(cb != null)
                  cb(skew.TotalMilliseconds);
            }
         }
         catch(SocketException e)
         {
            Debug.WriteWarning("[realtime] failed to get time: " + e.Message);
            if(cb != null)
               cb(Status.NetworkError);
         }
         catch(Exception e)
         {
            Debug.WriteWarning("[realtime] Unexpected error: " + e.ToString());
            if(cb != null)
               cb(Status.UnexpectedError);
         }
         finally
         {
            // Clears the in-progress flag on every exit path, including throws, so later fetches
            // are not blocked.
            lock(_skewUpdateLock)
               _fetchingTime = false;
         }
      }

      private static void _UpdateSkew(double newSkew)
      {
         // Persists the value so the next Initialize starts from it.
         _skew = newSkew;
         EldelinRegistry.Get("Client", "clockskew").Double = newSkew;
      }
   }
}

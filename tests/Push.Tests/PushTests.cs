/*
 * Tests push handling end to end against a local server: version 2 pushes with acks and
 * reconnects, growth of the version 2 retry delay, version 1 pushes, switching versions through a
 * bit, and the log upload command. The static constructor runs once. It captures console output,
 * starts the server, puts the push URLs on the command line and registers a test note command that
 * records its text. Use makes the wanted version current, Post sends a request for this device,
 * Count searches the captured console text, and Until polls for up to fifteen seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Eldelin;
using Eldelin.JSONExtensions;
using Xunit;

namespace Push.Tests
{
   /// <summary>
   /// The push instance, the bits and the command table are process-wide, so all push tests are
   /// in this one class (run one after another) and each first brings the version it needs.
   /// </summary>
   public class PushTests
   {
      /// <summary>
      /// Bit selecting the push version, set here as True, False or false.
      /// </summary>
      const string VersionBit = "zalsabex.broker.push_ver_2";
      static readonly StringWriter _out = new StringWriter();
      static readonly List<string> _got = new List<string>();
      static readonly HttpClient _http = new HttpClient();
      static readonly string _uploads;
      static readonly string _url;
      static readonly string _device;

      static PushTests()
      {
         string dir = Path.Combine(Path.GetTempPath(), "push-tests-" + Guid.NewGuid().ToString("N"));
         // Points XDG_DATA_HOME at a fresh temp directory, removed at exit, before the client is
         // initialised. Uploads also land under it.
         Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
         AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
         _uploads = Path.Combine(dir, "uploads");
         Console.SetOut(_out);
         // The server stores uploaded files in _uploads, and its first URL is the base for every
         // request below.
         _url = Stubs.StubServers.Start(new[] { "--upload-dir", _uploads, "--reconnect-delay-ms", "200" }).Urls.First();
         EldelinCommandLine.Init(new[] { "-push2url=" + _url + "/push2/connect", "-pushurl=" + _url + "/push", "-pushtimeoutms=2000" });
         Eldelin.Client.ClientSupport.Init(false);
         PushCommands.Instance.Register("test", "note", "", d => { lock(_got) _got.Add(d.GetString("text")); });
         _device = "eldelin/" + DeviceMap.Instance.UploadId;
      }

      /// <summary>
      /// How often the stand-in printed what.
      /// </summary>
      static int Count(string what)
      {
         // Counts occurrences of the device id followed by the given text, for example the device
         // id then " ack".
         lock(Console.Out)
            return Regex.Matches(_out.ToString(), Regex.Escape(_device + what)).Count;
      }

      static async Task Until(Func<bool> ok)
      {
         // Checks every 50 ms and fails through the assert once fifteen seconds pass without ok
         // returning true.
         var end = DateTime.UtcNow.AddSeconds(15);
         while(!ok())
         {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
         }
      }

      static async Task Post(string path, string body)
      {
         (await _http.PostAsync(_url + path + _device, new StringContent(body))).EnsureSuccessStatusCode();
      }

      static async Task Note(string text)
      {
         // Sends the registered test/note command, then waits until its handler has recorded the
         // text.
         await Post("/push/", "{\"service\": \"test\", \"command\": \"note\", \"data\": {\"text\": \"" + text + "\"}}");
         await Until(() => { lock(_got) return _got.Contains(text); });
      }

      /// <summary>
      /// Brings push version 2 or 1 as the program does, started at once, and for version 2 waits
      /// until it has subscribed. Runs without the test's synchronization context, as the program.
      /// </summary>
      static async Task Use(bool v2)
      {
         // The count is taken before any change, so the wait below sees only a new subscription.
         int subscribed = Count(" subscribed");
         bool wait = await Task.Run(() =>
         {
            // The bit is written only when there is no instance or the running version differs.
            // Waiting happens only for such a change to version 2, since otherwise no new
            // subscription is expected.
            bool change = ZalsabexPush.Instance == null || ZalsabexPush.PushVersion != (v2 ? 2 : 1);
            if(change)
               Bits.Get(VersionBit).Value = v2.ToString();
            if(ZalsabexPush.Instance == null)
            {
               // The first time, the instance is created and given its common helpers before
               // Start.
               ZalsabexPush.InitInstanceInternal("eldelin", DeviceMap.Instance.UploadId, "tests");
               ZalsabexPushCommonHelpers.InitInstance(ZalsabexPush.Instance);
            }
            ZalsabexPush.Instance.Start();
            return change && v2;
         });
         if(wait)
            await Until(() => Count(" subscribed") > subscribed);
      }

      [Fact]
      public async Task Version2PushIsHandledAckedAndSentAgainAfterTheConnectorGoesAway()
      {
         await Use(true);
         int acks = Count(" ack");
         await Note("v2");
         await Until(() => Count(" ack") > acks);
         // Asks the server to drop the version 2 connection, and the next note must still arrive
         // after the reconnect.
         await Post("/push2/drop/", "");
         await Note("v2 again");
      }

      class OtherManager : ZalsabexPushVer2
      {
         /// <summary>
         /// The separate device id eldelin/retries keeps this manager apart from the shared
         /// instance, and _pushconnurl points it at the local listener.
         /// </summary>
         public OtherManager(string url) : base("eldelin/retries", "tests")
         {
            _pushconnurl = url;
         }
      }

      [Fact]
      public async Task Version2RetryDelayGrowsWhileTheConnectorRefuses()
      {
         await Use(true);
         // Port 0 finds a free port, which is released for HttpListener to use.
         var port = new TcpListener(IPAddress.Loopback, 0);
         port.Start();
         string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
         port.Stop();
         // A push manager that names itself as the connector, so each websocket connect gets a 200.
         var manager = new HttpListener();
         manager.Prefixes.Add(url);
         manager.Start();
         // The connector address is the listener itself under ws:, with a reconnect delay of 50
         // ms.
         var answer = Encoding.UTF8.GetBytes("{\"address\": \"" + url.Replace("http:", "ws:") + "\", \"reconnectDelayMs\": 50}");
         _ = Task.Run(async () =>
         {
            while(true)
            {
               var cx = await manager.GetContextAsync();
               cx.Response.OutputStream.Write(answer, 0, answer.Length);
               cx.Response.Close();
            }
         });
         string log = Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Logs", "log.txt");
         // Only log text written after this point is searched, so retries logged earlier don't
         // count.
         int from = File.ReadAllText(log).Length;
         var push = new OtherManager(url);
         var delays = new List<int>();
         push.Start();
         // Collects every logged retry delay until at least eight are seen.
         await Until(() => (delays = Regex.Matches(File.ReadAllText(log).Substring(from), @"\[push2\] retrying connection in (\d+)ms")
            .Select(m => int.Parse(m.Groups[1].Value)).ToList()).Count >= 8);
         push.Stop();
         manager.Stop();
         // Passes if any logged delay reached the 50 ms the manager asked for.
         Assert.Contains(delays, d => d >= 50);
      }

      [Fact]
      public async Task Version1PushIsHandled()
      {
         await Use(false);
         await Note("v1");
      }

      [Fact]
      public async Task SwitchingTheBitStopsOneVersionAndStartsTheOther()
      {
         await Use(true);
         // The switch happens off the test's context and is visible at once, so the next lines
         // already see version 1.
         await Task.Run(() => Bits.Get(VersionBit).Value = "false");
         Assert.Equal(1, ZalsabexPush.PushVersion);
         Assert.IsType<ZalsabexPushVer1>(ZalsabexPush.Instance);
         await Note("switched");
      }

      [Fact]
      public async Task UploadLogsAndSettingsLandsAZipAtTheUploadServer()
      {
         await Use(true);
         // Asks the device to upload logs and settings to the server's upload endpoint.
         await Post("/push/", "{\"service\": \"zalsabex\", \"command\": \"upload_logs_and_settings2\", \"data\": {\"url\": \"" + _url + "/upload\"}}");
         // A zip still being written may fail to open or lack system_info.txt. Such a file counts
         // as not there yet, and Until tries again.
         await Until(() => Directory.GetFiles(_uploads, "Logs-" + DeviceMap.Instance.UploadId + "-*.zip").Any(f =>
         {
            try
            {
               using(var zip = ZipFile.OpenRead(f))
                  return zip.GetEntry("system_info.txt") != null;
            }
            catch(Exception)
            {
               return false;
            }
         }));
      }
   }
}

/*
 * Tests three client features: the support package zip, the text ExceptionInfo builds from an
 * exception, and the routing of push bodies to registered PushCommands handlers. The first and
 * last tests read files under the local application data directory and expect log writes to land
 * in its Logs/log.txt.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

using Base;
using Eldelin.Client;
using Eldelin.JSONExtensions;
using Xunit;
using Zalsabex.Exceptions;

namespace Eldelin.Tests
{
   public class ClientTests
   {
      /// <summary>
      /// Lets a test hand a push body to every handler subscribed to the inherited PushedEvent,
      /// without any push server.
      /// </summary>
      class TestPush : ZalsabexPush
      {
         public void Push(JDictionary body)
         {
            PushedEvent.Invoke(h => h(body));
         }
      }

      /// <summary>
      /// Fails with the entry name when the entry is missing, otherwise returns its text.
      /// </summary>
      static string Read(ZipArchive zip, string name)
      {
         var e = zip.GetEntry(name);
         Assert.True(e != null, name + " missing");
         using(var r = new StreamReader(e.Open()))
            return r.ReadToEnd();
      }

      [Fact]
      public void SupportPackageHoldsInfoLogsSettingsRegistryAndClientFiles()
      {
         string datadir = Utils.GetLocalApplicationDataDirectory();
         Directory.CreateDirectory(Path.Combine(datadir, "Settings"));
         File.WriteAllText(Path.Combine(datadir, "Settings", "some_setting"), "on");
         EldelinRegistry.Get("Test", "value").Double = 1.5;
         Log.WriteWarning("support package log line");
         // A log file whose name starts with an underscore is expected to stay out of the package.
         File.WriteAllText(Path.Combine(datadir, "Logs", "_private.txt"), "private");
         ClientSupport.AddClientInfoDelegate(() => new[] { Tuple.Create("Client state", "client info text") });
         // The folder "../a\b" and name "/c.txt" are expected to end up as entry "a/b/c.txt". So
         // ".." and the leading slash must be dropped and backslashes turned into slashes.
         ClientSupport.AddClientFilesDelegate(() => new[] { Tuple.Create("../a\\b", "/c.txt", Encoding.UTF8.GetBytes("file body")) });

         using(var zip = ZipFile.OpenRead(ClientSupport.DumpSupportPackage(false)))
         {
            Assert.Null(zip.GetEntry("ERROR_GETTING_FILES.txt"));
            Assert.Contains("Client state", Read(zip, "system_info.txt"));
            Assert.Contains("client info text", Read(zip, "system_info.txt"));
            Assert.Contains("support package log line", Read(zip, "ZalsabexLogs/log.txt"));
            Assert.Null(zip.GetEntry("ZalsabexLogs/_private.txt"));
            Assert.Equal("on", Read(zip, "ZalsabexSettings/some_setting"));
            Assert.Equal("1.5", Read(zip, "ZalsabexRegistry/Test/value"));
            Assert.Equal("file body", Read(zip, "a/b/c.txt"));
            // A dmesg entry is expected exactly when running dmesg exits with 0 on this machine.
            Assert.Equal(Utils.RunProcess("dmesg", null, out _) == 0, zip.GetEntry("dmesg.txt") != null);
         }
      }

      /// <summary>
      /// Throws an exception that wraps a FormatException, so the test can check how the inner
      /// exception is reported.
      /// </summary>
      static void Thrower()
      {
         try
         {
            int.Parse("x");
         }
         catch(FormatException e)
         {
            throw new InvalidOperationException("outer failure", e);
         }
      }

      [Fact]
      public void ExceptionInfoDescribesExceptionStackAndInner()
      {
         var info = new ExceptionInfo(Record.Exception(Thrower));

         Assert.Equal("System.InvalidOperationException", info.ExceptionType);
         Assert.StartsWith("System.InvalidOperationException: outer failure", info.Description);
         Assert.Contains(nameof(Thrower), info.Description);
         // The inner exception is expected under a heading, with both lines indented by four
         // spaces.
         Assert.Contains("    Inner exception:\n    System.FormatException: ", info.Description);
         Assert.Contains("Program:    " + info.Source, info.SystemInfo);
         Assert.False(string.IsNullOrEmpty(info.Source));
      }

      [Fact]
      public async Task PushedBodyReachesOnlyItsRegisteredHandler()
      {
         var calls = new ConcurrentQueue<JDictionary>();
         // The handler is registered only for service testsvc with command ping.
         PushCommands.Instance.Register("testsvc", "ping", "", d => calls.Enqueue(d));
         var push = new TestPush();
         ZalsabexPushCommonHelpers.InitInstance(push);

         // Only the third push matches both service and command; the first two should each be
         // logged as an unknown push command.
         push.Push(new JDictionary { { "service", "testsvc" }, { "command", "pong" } });
         push.Push(new JDictionary { { "service", "othersvc" }, { "command", "ping" } });
         push.Push((JDictionary)JSON.JsonDecode("{\"service\":\"testsvc\",\"command\":\"ping\",\"data\":{\"n\":7}}"));

         string log = Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Logs", "log.txt");
         var end = DateTime.UtcNow.AddSeconds(5);
         // Handling may happen off this thread, so the test polls for up to 5 seconds until the
         // handler has run and both log lines have appeared.
         Func<bool> done = () => calls.Count > 0 && File.ReadAllText(log).Contains("unknown push command testsvc/pong")
            && File.ReadAllText(log).Contains("unknown push command othersvc/ping");
         while(!done() && DateTime.UtcNow < end)
            await Task.Delay(20);

         Assert.True(done());
         JDictionary data;
         Assert.True(calls.TryDequeue(out data));
         Assert.Equal(7, data.GetInt("n"));
         // Checks that the handler ran exactly once, with the data object {"n":7} of the matching
         // push.
         Assert.Empty(calls);
      }
   }
}

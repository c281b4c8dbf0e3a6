using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin;
using Stubs;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace RealTime.Tests
{
    // RealTime is static and keeps its first good fetch for hours, so the order matters: the
    // no-server case runs before the NTP stand-in is started.
    [TestCaseOrderer("RealTime.Tests.ByName", "RealTime.Tests")]
    public class RealTimeTests
    {
        static RealTimeTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            EldelinCommandLine.Init(new[] { "-ntpserver=127.0.0.1" });
            // Enough free pool threads that GetUtcNowSafe's work runs while Initialize's fetch waits
            // for the stand-in's answer, as it does in the program.
            ThreadPool.SetMinThreads(8, 8);
        }

        private static Task<Result<DateTime>> _UtcNowSafe()
        {
            var done = new TaskCompletionSource<Result<DateTime>>();
            Eldelin.RealTime.GetUtcNowSafe(8000, r => done.TrySetResult(r));
            return done.Task;
        }

        private static void _AnHourAhead(DateTime t, DateTime now)
        {
            Assert.InRange((t - now).TotalMilliseconds, 3590000, 3610000);
        }

        [Fact]
        public async Task A_NoServer_AnswersError()
        {
            var r = await _UtcNowSafe();
            Assert.Contains(r.Status, new[] { Status.NetworkError, Status.NetworkTimeout });
        }

        [Fact]
        public async Task A_SilentServer_EachCallAnswersOnce()
        {
            // Holds the NTP port without answering, so a fetch fails only at its 5 s receive timeout.
            using(new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
            {
                var first = new List<Status>();
                var second = new TaskCompletionSource<Result<DateTime>>();
                Eldelin.RealTime.GetUtcNowSafe(100, r => { lock(first) first.Add(r.Status); });
                await Task.Delay(300);
                // Waits for the first call's fetch, which is still in flight.
                Eldelin.RealTime.GetUtcNowSafe(-1, r => second.TrySetResult(r));
                Assert.Same(second.Task, await Task.WhenAny(second.Task, Task.Delay(8000)));
                Assert.Equal(Status.NetworkError, second.Task.Result.Status);
                await Task.Delay(300);
                lock(first)
                    Assert.Equal(new[] { Status.NetworkTimeout }, first);
            }
        }

        [Fact]
        public async Task B_StandIn_CorrectsClockRightAfterInitialize()
        {
            NtpStub.Start(new[] { "--ntp-offset-ms", "3600000" });
            Eldelin.RealTime.Initialize();
            var r = await _UtcNowSafe();
            Assert.Equal(Status.Success, r.Status);
            _AnHourAhead(r.Value, DateTime.UtcNow);
            _AnHourAhead(Eldelin.RealTime.UtcNow, DateTime.UtcNow);
            _AnHourAhead(Eldelin.RealTime.Now, DateTime.Now);
            Assert.InRange(Eldelin.RealTime.UnixNow - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3590, 3610);
            Assert.InRange(EldelinRegistry.Get("Client", "clockskew").Double, 3590000, 3610000);
        }

        [Fact]
        public async Task C_RecentFetch_AnswersOnce()
        {
            var got = new List<Status>();
            Eldelin.RealTime.GetUtcNowSafe(100, r => { lock(got) got.Add(r.Status); });
            await Task.Delay(400);
            lock(got)
                Assert.Equal(new[] { Status.Success }, got);
        }
    }

    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }
}

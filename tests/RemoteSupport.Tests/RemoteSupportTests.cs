/*
 * Exercises the remote support client end to end against in-process stub servers, over both a
 * WebSocket and a raw TCP "mootcp" transport. The static constructor starts the stubs and
 * registers the command handlers once for the whole class. Each test builds a RemoteSupport
 * client, waits until the stub reports a connection, then drives commands by posting to the stub's
 * /support/request endpoint, which answers with the client's replies as a JSON array. Sessions end
 * by posting "exit", after which the stub reports no connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin;
using Microsoft.AspNetCore.Builder;
using Stubs;
using Xunit;

namespace RemoteSupportTests
{
    public class RemoteSupportTests
    {
        private static readonly WebApplication _app;
        private static readonly HttpClient _http;

        static RemoteSupportTests()
        {
            // A fresh temp directory per run keeps the client's data apart from earlier runs and
            // from the user's own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            // The TCP port is read back later from SupportStub.MooTcpPort rather than fixed here.
            _app = StubServers.Start(new[] { "--moo-tcp-port", "0" });
            _http = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
            // Handlers go on the shared Instance, so every test in the class sees the same three
            // names.
            RemoteSupportCommands.Instance.Register("system_info", (cx, msg) =>
                cx.Complete("Success", new JDictionary { { "system_info", RemoteSupport.GetSystemInfo() } }));
            // Throwing lets the tests check that an exception becomes an UnexpectedError
            // completion carrying the exception's message, here "broken".
            RemoteSupportCommands.Instance.Register("fail", (cx, msg) => throw new InvalidOperationException("broken"));
            RemoteSupportCommands.Instance.Register("echo", (cx, msg) =>
            {
                // A missing or unparsable body makes this call fail, which the JSON test expects
                // as "invalid content type NULL" or a parse message.
                var jd = msg.GetJDictionaryContent();
                // One continue before the complete is why the reply names read "continue:Part
                // complete:Done".
                cx.Continue("Part", new JDictionary { { "n", 1 } });
                cx.Complete("Done", jd);
            });
        }

        private static void _Wait(Func<bool> done)
        {
            // Polls every 20 ms and fails the test after 5 seconds.
            var end = DateTime.UtcNow.AddSeconds(5);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        private static void _Connect(string scheme)
        {
            // The client object is not kept; the test learns of the session only through the
            // stub's Connected flag. The mootcp form sends a fresh Guid as the session id.
            new RemoteSupport(scheme == "ws" ? _app.Urls.First().Replace("http://", "ws://") + "/support/ws"
                : "mootcp://127.0.0.1:" + SupportStub.MooTcpPort + "/support/" + Guid.NewGuid());
            _Wait(() => SupportStub.Connected);
        }

        private static async Task<JsonElement[]> _Post(string name, string json = null)
        {
            // With no JSON the request has no body at all.
            var r = await _http.PostAsync("/support/request/" + name, json == null ? null : new StringContent(json));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.EnumerateArray().ToArray();
        }

        private static string _Names(JsonElement[] r)
        {
            return string.Join(" ", r.Select(e => e.GetProperty("verb").GetString() + ":" + e.GetProperty("name").GetString()));
        }

        [Theory]
        [InlineData("ws")]
        [InlineData("mootcp")]
        public async Task Session_answers_system_info_and_unknown_names_until_exit(string scheme)
        {
            _Connect(scheme);
            var r = await _Post("system_info");
            Assert.Equal("complete:Success", _Names(r));
            var info = r[0].GetProperty("content").GetProperty("system_info").EnumerateArray().ToArray();
            Assert.Equal(18, info.Length);
            Assert.Equal("uptime", info[1].GetProperty("command").GetString());
            Assert.Equal(0, info[1].GetProperty("exitcode").GetInt32());
            Assert.Contains("load average", info[1].GetProperty("stdout").GetString());
            Assert.Equal("complete:InvalidRequest", _Names(await _Post("no_such_command")));
            // Exit yields no reply records and ends the session.
            Assert.Empty(await _Post("exit"));
            Assert.False(SupportStub.Connected);
        }

        [Fact]
        public async Task Handlers_answer_JSON_in_order_and_failures_with_their_message()
        {
            _Connect("ws");
            var r = await _Post("echo", "{\"a\":[1,\"b\"]}");
            Assert.Equal("continue:Part complete:Done", _Names(r));
            Assert.Equal("application/json", r[1].GetProperty("contentType").GetString());
            Assert.Equal("{\"n\":1}", r[0].GetProperty("content").GetRawText());
            Assert.Equal("{\"a\":[1,\"b\"]}", r[1].GetProperty("content").GetRawText());
            foreach (var (name, json, message) in new[] { ("echo", null, "invalid content type NULL"),
                ("echo", "{", "could not parse content into a JSON object: {"), ("fail", null, "broken") })
            {
                r = await _Post(name, json);
                Assert.Equal("complete:UnexpectedError", _Names(r));
                Assert.Equal(message, r[0].GetProperty("content").GetProperty("message").GetString());
            }
            await _Post("exit");
        }

        [Fact]
        public void Malformed_uuid_closes_the_connection_at_once()
        {
            new RemoteSupport("mootcp://127.0.0.1:" + SupportStub.MooTcpPort + "/support/not-a-uuid");
            // The stub records how the handshake ended; a non-UUID id is cut off before the
            // 16-byte id is sent.
            _Wait(() => SupportStub.LastTcpHandshake == "'support', closed before the 16-byte id");
            Assert.False(SupportStub.Connected);
        }
    }
}

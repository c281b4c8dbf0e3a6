// Stand-in for the remote support server: the program connects to it over ws:// (/support/ws) or
// mootcp:// (a TCP listener on --moo-tcp-port, 0 = a free port), and a user sends requests over
// the latest connected session with POST /support/request/{name} (optional JSON body).
// Frames: "<verb> <requestid> <name> <contenttype>\n<content>"; one per WebSocket binary message,
// or preceded by a 4-byte big-endian length over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs
{
    public static class SupportStub
    {
        private class Pending
        {
            public readonly List<object> Responses = new List<object>();
            public readonly TaskCompletionSource Done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private class Session
        {
            public Func<byte[], Task> Write;
            public readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1);
            public readonly ConcurrentDictionary<long, Pending> Pending = new ConcurrentDictionary<long, Pending>();
            public readonly TaskCompletionSource Closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            public void Receive(byte[] frame)
            {
                int nl = Array.IndexOf(frame, (byte)'\n');
                string[] h = Encoding.UTF8.GetString(frame, 0, nl < 0 ? frame.Length : nl).Split(' ');
                Pending p;
                if (h.Length != 4 || !Pending.TryGetValue(long.Parse(h[1]), out p))
                {
                    Console.WriteLine("support: unexpected frame " + string.Join(" ", h));
                    return;
                }
                string text = nl < 0 ? "" : Encoding.UTF8.GetString(frame, nl + 1, frame.Length - nl - 1);
                lock (p.Responses)
                    p.Responses.Add(new Dictionary<string, object> { { "verb", h[0] }, { "name", h[2] }, { "contentType", h[3] },
                        { "content", h[3] == "application/json" ? JsonNode.Parse(text) : text } });
                if (h[0] == "complete")
                    p.Done.TrySetResult();
            }
        }

        private static Session _session;
        private static long _nextId;

        public static int MooTcpPort { get; private set; }
        public static bool Connected => _session != null;
        public static string LastTcpHandshake { get; private set; }

        public static void Map(WebApplication app, string[] args)
        {
            app.Map("/support/ws", async (HttpContext cx) =>
            {
                if (!cx.WebSockets.IsWebSocketRequest)
                {
                    cx.Response.StatusCode = 400;
                    return;
                }
                using (var ws = await cx.WebSockets.AcceptWebSocketAsync())
                {
                    var s = new Session { Write = f => ws.SendAsync(f, WebSocketMessageType.Binary, true, CancellationToken.None) };
                    Console.WriteLine("support: session connected over WebSocket");
                    _session = s;
                    try
                    {
                        var buffer = new byte[8192];
                        var frame = new MemoryStream();
                        while (true)
                        {
                            var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                            if (r.MessageType == WebSocketMessageType.Close)
                                break;
                            frame.Write(buffer, 0, r.Count);
                            if (r.EndOfMessage)
                            {
                                s.Receive(frame.ToArray());
                                frame.SetLength(0);
                            }
                        }
                    }
                    catch (WebSocketException)
                    {
                    }
                    _Close(s);
                }
            });

            app.MapPost("/support/request/{name}", async (string name, HttpRequest req) =>
            {
                var s = _session;
                if (s == null)
                    return Results.Conflict("no remote support session");
                var body = new MemoryStream();
                await req.Body.CopyToAsync(body);
                long id = Interlocked.Increment(ref _nextId);
                var p = s.Pending[id] = new Pending();
                var header = Encoding.UTF8.GetBytes(string.Format("request {0} {1} {2}\n", id, name, body.Length > 0 ? "application/json" : "-"));
                var frame = new byte[header.Length + body.Length];
                header.CopyTo(frame, 0);
                body.ToArray().CopyTo(frame, header.Length);
                await s.WriteLock.WaitAsync();
                try
                {
                    await s.Write(frame);
                }
                finally
                {
                    s.WriteLock.Release();
                }
                var timeout = Task.Delay(30000);
                if (await Task.WhenAny(p.Done.Task, s.Closed.Task, timeout) == timeout)
                    return Results.StatusCode(504);
                lock (p.Responses)
                    return Results.Json(p.Responses.ToArray());
            });

            int i = Array.IndexOf(args, "--moo-tcp-port");
            if (i < 0)
                return;
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[i + 1]));
            listener.Start();
            MooTcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("support: mootcp listening on 127.0.0.1:" + MooTcpPort);
            Task.Run(async () =>
            {
                while (true)
                {
                    var socket = await listener.AcceptSocketAsync();
                    _ = Task.Run(() => _ServeTcp(socket));
                }
            });
        }

        private static void _Close(Session s)
        {
            Interlocked.CompareExchange(ref _session, null, s);
            s.Closed.TrySetResult();
            Console.WriteLine("support: session closed");
        }

        private static async Task _ServeTcp(Socket socket)
        {
            using (var stream = new NetworkStream(socket, true))
            {
                // the client sends <command> then the 16-byte id, then waits for requests
                var hello = new List<byte>();
                var buffer = new byte[256];
                while (hello.Count < 17 || socket.Poll(200000, SelectMode.SelectRead))
                {
                    int n = socket.Receive(buffer);
                    if (n == 0)
                    {
                        LastTcpHandshake = "'" + Encoding.UTF8.GetString(hello.ToArray()) + "', closed before the 16-byte id";
                        Console.WriteLine("support: mootcp command " + LastTcpHandshake);
                        return;
                    }
                    hello.AddRange(new ArraySegment<byte>(buffer, 0, n));
                }
                var bytes = hello.ToArray();
                LastTcpHandshake = Encoding.UTF8.GetString(bytes, 0, bytes.Length - 16) + " " + new Guid(bytes.AsSpan(bytes.Length - 16));
                Console.WriteLine("support: mootcp command and id: " + LastTcpHandshake);
                var s = new Session
                {
                    Write = f =>
                    {
                        var buf = new byte[4 + f.Length];
                        buf[0] = (byte)(f.Length >> 24);
                        buf[1] = (byte)(f.Length >> 16);
                        buf[2] = (byte)(f.Length >> 8);
                        buf[3] = (byte)f.Length;
                        f.CopyTo(buf, 4);
                        return stream.WriteAsync(buf, 0, buf.Length);
                    }
                };
                _session = s;
                try
                {
                    var len = new byte[4];
                    while (await stream.ReadAtLeastAsync(len, 4, false) == 4)
                    {
                        var frame = new byte[(len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]];
                        await stream.ReadExactlyAsync(frame);
                        s.Receive(frame);
                    }
                }
                catch (IOException)
                {
                }
                _Close(s);
            }
        }
    }
}

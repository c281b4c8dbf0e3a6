// Stand-in for the push services the program connects to: the push manager (GET /push2/connect
// says where the connector is), the push connector (WebSocket /push2/ws, push version 2) and the
// version 1 push server (long poll GET /push?deviceid=ID). A user sends a push with
// POST /push/{deviceId} and a JSON object as body; POST /push2/drop/{deviceId} drops the device's
// connector socket. Each device has one queue, shared by both versions; pushes sent on a socket
// that goes away before their ack go back to the queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs
{
    public static class PushStub
    {
        class Device
        {
            public List<string> Queue = new List<string>();
            public WebSocket Socket;
            public SortedDictionary<long, string> Unacked;
            public SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
        }

        static Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        static long _lastId;

        static Device Get(string deviceId)
        {
            lock (_devices)
            {
                Device d;
                if (!_devices.TryGetValue(deviceId, out d))
                    _devices[deviceId] = d = new Device();
                return d;
            }
        }

        static async Task Flush(Device d)
        {
            await d.Sending.WaitAsync();
            try
            {
                while (true)
                {
                    WebSocket ws;
                    long id;
                    string body;
                    lock (d)
                    {
                        ws = d.Socket;
                        if (ws == null || d.Queue.Count == 0)
                            return;
                        body = d.Queue[0];
                        d.Queue.RemoveAt(0);
                        id = Interlocked.Increment(ref _lastId);
                        d.Unacked[id] = body;
                    }
                    string data = JsonSerializer.Serialize(new { messageId = id, body });
                    var frame = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "message", data }));
                    await ws.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[push2] send failed: " + e.Message);
            }
            finally
            {
                d.Sending.Release();
            }
        }

        static async Task<string> Receive(WebSocket ws)
        {
            var ms = new MemoryStream();
            var buf = new byte[4096];
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (res.MessageType == WebSocketMessageType.Close)
                    return null;
                ms.Write(buf, 0, res.Count);
            }
            while (!res.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static void Map(WebApplication app, string[] args)
        {
            int i = Array.IndexOf(args, "--reconnect-delay-ms");
            int reconnectDelayMs = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 1000;

            app.Lifetime.ApplicationStopping.Register(() =>
            {
                lock (_devices)
                    foreach (var d in _devices.Values)
                        d.Socket?.Abort();
            });

            app.MapGet("/push2/connect", (HttpContext cx) =>
                Results.Json(new { address = "ws://" + cx.Request.Host + "/push2/ws", reconnectDelayMs }));

            app.Map("/push2/ws", async (HttpContext cx) =>
            {
                if (!cx.WebSockets.IsWebSocketRequest)
                {
                    cx.Response.StatusCode = 400;
                    return;
                }
                using (var ws = await cx.WebSockets.AcceptWebSocketAsync())
                {
                    var sub = JsonNode.Parse(await Receive(ws) ?? "{}");
                    string deviceId = (string)sub["data"]?["deviceId"];
                    if ((string)sub["type"] != "subscribe" || deviceId == null)
                    {
                        Console.WriteLine("[push2] first frame is no subscribe: " + sub.ToJsonString());
                        return;
                    }
                    var d = Get(deviceId);
                    var unacked = new SortedDictionary<long, string>();
                    lock (d)
                    {
                        d.Socket = ws;
                        d.Unacked = unacked;
                    }
                    Console.WriteLine($"[push2] {deviceId} subscribed");
                    await Flush(d);
                    try
                    {
                        string text;
                        while ((text = await Receive(ws)) != null)
                        {
                            var msg = JsonNode.Parse(text);
                            if ((string)msg["type"] != "ackMessage")
                                continue;
                            long id = long.Parse(msg["data"]["messageId"].ToString());
                            lock (d)
                                unacked.Remove(id);
                            Console.WriteLine($"[push2] {deviceId} ack {id}");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"[push2] {deviceId} connection lost: {e.Message}");
                    }
                    lock (d)
                    {
                        if (d.Socket == ws)
                            d.Socket = null;
                        d.Queue.InsertRange(0, unacked.Values);
                    }
                    Console.WriteLine($"[push2] {deviceId} closed, {unacked.Count} unacked push(es) queued again");
                    await Flush(d);
                }
            });

            app.MapPost("/push2/drop/{**deviceId}", (string deviceId) =>
            {
                var d = Get(deviceId);
                lock (d)
                {
                    if (d.Socket == null)
                        return Results.Text("no connector socket for " + deviceId + "\n", statusCode: 404);
                    d.Socket.Abort();
                }
                Console.WriteLine($"[push2] {deviceId} socket dropped");
                return Results.Text("dropped\n");
            });

            app.MapGet("/push", async (string deviceid, HttpContext cx) =>
            {
                var d = Get(deviceid);
                var end = DateTime.UtcNow.AddSeconds(1);
                var bodies = new List<string>();
                while (bodies.Count == 0 && DateTime.UtcNow < end)
                {
                    lock (d)
                    {
                        if (d.Socket == null)
                        {
                            bodies.AddRange(d.Queue);
                            d.Queue.Clear();
                        }
                    }
                    if (bodies.Count == 0)
                        await Task.Delay(50, cx.RequestAborted);
                }
                if (bodies.Count > 0)
                    Console.WriteLine($"[push1] {deviceid} polled {bodies.Count} push(es)");
                var messages = new JsonArray(bodies.Select(b => JsonNode.Parse(b)).ToArray());
                return Results.Text(new JsonObject { ["messages"] = messages }.ToJsonString(), "application/json");
            });

            app.MapPost("/push/{**deviceId}", async (string deviceId, HttpRequest req) =>
            {
                string body = await new StreamReader(req.Body).ReadToEndAsync();
                try
                {
                    if (!(JsonNode.Parse(body) is JsonObject))
                        return Results.Text("the push must be a JSON object\n", statusCode: 400);
                }
                catch (JsonException e)
                {
                    return Results.Text(e.Message + "\n", statusCode: 400);
                }
                var d = Get(deviceId);
                bool connected;
                lock (d)
                {
                    d.Queue.Add(body);
                    connected = d.Socket != null;
                }
                Console.WriteLine($"[push] {deviceId}: {body}");
                await Flush(d);
                return Results.Text(connected ? "sent to the connector\n" : "queued\n");
            });
        }
    }
}

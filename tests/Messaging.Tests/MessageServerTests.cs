/*
 * Connects a MessageServer and a MessageClient over a real loopback TCP socket, each running a
 * dispatch loop on its own background thread. Every test gets a fresh pair from the constructor.
 * The server answers each request with a partial Part response, then a final clone of the request,
 * then a second final attempt that throws and is reported as an unsolicited Threw message. Results
 * are observed through blocking queues with a five-second limit.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Messaging.Tests
{
    public class MessageServerTests
    {
        private readonly Socket _cs = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private readonly XmlMessageEncoder _cenc;
        private readonly MessageClient _client;
        private readonly Thread _serverThread;
        private readonly Thread _clientThread;
        private readonly BlockingCollection<string> _unhandled = new BlockingCollection<string>();
        private MessageServer _server;

        public MessageServerTests()
        {
            // Port 0 picks a free port, and the listener stops once its single connection is
            // accepted.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _cs.Connect(l.LocalEndpoint);
            Socket ss = l.AcceptSocket();
            l.Stop();
            _cenc = new XmlMessageEncoder(new NetworkStream(_cs));
            // The server's decoder reads the root element, so it returns once a first message arrives.
            _cenc.EncodeMessage(new DynamicMessage { MessageTypeName = "Hello" });
            _serverThread = new Thread(() =>
            {
                var sn = new NetworkStream(ss);
                // _server is assigned on this thread before dispatch starts, so _Serve can use it.
                _server = new MessageServer(new XmlMessageDecoder(sn), new XmlMessageEncoder(sn), true);
                _server.DispatchRequest += _Serve;
                _server.DispatchRequests();
                // After dispatch returns at end of input, shutting the send side lets the client's
                // loop reach end of input too.
                _server.Close();
                ss.Shutdown(SocketShutdown.Send);
            }) { IsBackground = true };
            _serverThread.Start();
            _client = new MessageClient(new XmlMessageDecoder(new NetworkStream(_cs)), _cenc, true);
            // The Hello written above reaches the server as a request. Its replies Part, Hello and
            // Threw have no pending callback, so they arrive here.
            _client.UnhandledMessage += (m, f) => _unhandled.Add(m.MessageTypeName);
            _clientThread = new Thread(_client.DispatchMessages) { IsBackground = true };
            _clientThread.Start();
        }

        private void _Serve(IRequestContext rc, IMessage m)
        {
            rc.SendResponse(new DynamicMessage { MessageTypeName = "Part" }, false);
            // Sending a clone as the final response leaves the original for the second, failing
            // attempt.
            rc.SendResponse((IMessage)m.Clone(), true);
            try
            {
                // A second final response for one request throws InvalidOperationException, and
                // the unsolicited Threw message makes that visible to the client.
                rc.SendResponse(m, true);
            }
            catch (InvalidOperationException)
            {
                _server.SendUnsolicitedResponse(new DynamicMessage { MessageTypeName = "Threw" });
            }
        }

        /// <summary>
        /// Waits up to five seconds and fails the test if nothing arrives.
        /// </summary>
        private static string _Take(BlockingCollection<string> q)
        {
            string s;
            Assert.True(q.TryTake(out s, 5000));
            return s;
        }

        [Fact]
        public async Task PartialThenFinalResponseReachTheCallbackInOrder()
        {
            var got = new BlockingCollection<string>();
            // Outside the test's SynchronizationContext the callbacks run in arrival order.
            await Task.Run(() => _client.SendRequest(new DynamicMessage { MessageTypeName = "Echo" }, (m, f) => got.Add(m.MessageTypeName + f)));
            Assert.Equal("PartFalse", _Take(got));
            Assert.Equal("EchoTrue", _Take(got));
        }

        [Fact]
        public async Task SendSyncRequestReturnsTheFinalResponse()
        {
            // WaitAsync bounds the wait, so a lost final response fails the test instead of
            // hanging it.
            IMessage r = await Task.Run(() => _client.SendSyncRequest(new DynamicMessage { MessageTypeName = "Echo" })).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("Echo", r.MessageTypeName);
        }

        [Fact]
        public void UnknownRequestIdGoesToUnhandledMessageAndSecondFinalThrows()
        {
            Assert.Equal("Part", _Take(_unhandled));
            Assert.Equal("Hello", _Take(_unhandled));
            Assert.Equal("Threw", _Take(_unhandled));
        }

        [Fact]
        public void DispatchLoopsReturnAtEndOfInput()
        {
            // Closing the encoder and shutting the send side gives the server end of input. Both
            // dispatch loops must then return within five seconds.
            _cenc.Close();
            _cs.Shutdown(SocketShutdown.Send);
            Assert.True(_serverThread.Join(5000));
            Assert.True(_clientThread.Join(5000));
        }
    }
}

/*
 * Provides two frame transports for MooConnection. Over a client WebSocket each binary message is
 * one frame, and over a plain socket each frame is preceded by a 4-byte big-endian length.
 * ReadFrameAsync returns null on an orderly close and is called from a single read loop.
 * WriteFrame blocks until the frame is sent, and callers serialize writes themselves.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsabex.Moo {

    public interface IMooTransport : IDisposable {
        // returns null when the remote side closed the connection
        Task<byte[]> ReadFrameAsync();
        void WriteFrame(byte[] frame);
    }

    public class MooClientWebSocketTransport : IMooTransport {

        private ClientWebSocket _ws;

        public MooClientWebSocketTransport(ClientWebSocket ws) {
            _ws = ws;
        }

        /// <summary>
        /// Joins message fragments into one frame; the 8192-byte buffer limits each receive, not
        /// the frame size.
        /// </summary>
        public async Task<byte[]> ReadFrameAsync() {
            var buffer = new byte[8192];
            var frame  = new MemoryStream();
            while (true) {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) {
                    // Answers the peer's close and reports the end with null, not with an
                    // exception.
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }
                frame.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                    return frame.ToArray();
            }
        }

        public void WriteFrame(byte[] frame) {
            // ClientWebSocket allows only one send at a time, which is why MooConnection locks
            // around this call.
            _ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Dispose() {
            _ws.Dispose();
        }
    }

    public class MooSocketTransport : IMooTransport {

        private NetworkStream _stream;

        public MooSocketTransport(Socket s) {
            // The stream owns the socket, so disposing it closes the socket too.
            _stream = new NetworkStream(s, true);
        }

        public async Task<byte[]> ReadFrameAsync() {
            var len = new byte[4];
            // A peer that closes before or partway through the length prefix ends the stream with
            // null.
            if (await _stream.ReadAtLeastAsync(len, 4, false) < 4)
                return null;
            // For example, the bytes 00 00 01 02 give a 258-byte frame.
            var frame = new byte[(len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]];
            // Throws if the stream ends inside the body; MooConnection then reports the exception
            // message as the disconnect reason.
            await _stream.ReadExactlyAsync(frame);
            return frame;
        }

        public void WriteFrame(byte[] frame) {
            var buf = new byte[4 + frame.Length];
            // Mirrors the reader: a 300-byte frame gets the prefix 00 00 01 2C.
            buf[0] = (byte)(frame.Length >> 24);
            buf[1] = (byte)(frame.Length >> 16);
            buf[2] = (byte)(frame.Length >> 8);
            buf[3] = (byte)frame.Length;
            frame.CopyTo(buf, 4);
            _stream.Write(buf, 0, buf.Length);
        }

        public void Dispose() {
            _stream.Dispose();
        }
    }
}

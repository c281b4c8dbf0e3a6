/*
 * Runs a request protocol over an IMooTransport. Start launches a background loop that reads
 * frames, splits each into a header line "verb id name contenttype" and raw content, and raises
 * RequestReceived for request frames. Handlers answer through the MooRequestContext they get,
 * which sends continue or complete frames with the same id through Send. Send serializes writes
 * under a lock. When reading ends, Disconnected is raised once with the reason, unless Dispose ran
 * first.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;

namespace Zalsabex.Moo {

    /// <summary>
    /// Keeps no state, so each Continue or Complete call writes one frame at once, and how many are
    /// sent and in what order is up to the handler.
    /// </summary>
    public class MooRequestContext {

        private MooConnection _connection;
        private long          _id;

        internal MooRequestContext(MooConnection connection, long id) {
            _connection = connection;
            _id         = id;
        }

        public void Continue(MooMessage msg) => _connection.Send("continue", _id, msg);
        public void Complete(MooMessage msg) => _connection.Send("complete", _id, msg);
    }

    public class MooConnection : IDisposable {

        private IMooTransport _transport;
        private object        _writeLock = new object();
        /// <summary>
        /// Set to 1 by whichever of the read loop or Dispose gets there first; Disconnected fires
        /// only if the read loop was first.
        /// </summary>
        private int           _ended;

        public event Action<MooRequestContext, MooMessage> RequestReceived;
        public event Action<string>                        Disconnected;

        public MooConnection(IMooTransport transport) {
            _transport = transport;
        }

        public void Start() {
            Task.Run(async () => {
                string reason = "closed by remote";
                try {
                    byte[] frame;
                    // Frames are dispatched one by one on this loop, so a slow handler holds up
                    // reading of the next frame.
                    while ((frame = await _transport.ReadFrameAsync()) != null)
                        dispatch(frame);
                }
                catch (Exception ex) {
                    reason = ex.Message;
                }
                if (Interlocked.Exchange(ref _ended, 1) == 0) {
                    Log.WriteDebug("[moo] disconnected: " + reason);
                    Disconnected?.Invoke(reason);
                }
            });
        }

        public void Dispose() {
            Interlocked.Exchange(ref _ended, 1);
            _transport.Dispose();
        }

        /// <summary>
        /// Name and ContentType must hold no spaces or newlines, because dispatch splits the header
        /// on spaces and expects exactly four parts. For example, complete, 5, "status" and a null
        /// type give "complete 5 status -\n".
        /// </summary>
        internal void Send(string verb, long id, MooMessage msg) {
            var header = Encoding.UTF8.GetBytes(string.Format("{0} {1} {2} {3}\n", verb, id, msg.Name, msg.ContentType ?? "-"));
            var frame  = new byte[header.Length + msg.Content.Bytes.Length];
            header.CopyTo(frame, 0);
            msg.Content.Bytes.CopyTo(frame, header.Length);
            lock (_writeLock) {
                _transport.WriteFrame(frame);
            }
        }

        private void dispatch(byte[] frame) {
            int nl = Array.IndexOf(frame, (byte)'\n');
            var parts = nl < 0 ? null : Encoding.UTF8.GetString(frame, 0, nl).Split(' ');
            long id;
            // Frames with no newline, not four header parts or a non-numeric id are dropped, and
            // the loop goes on reading.
            if (parts == null || parts.Length != 4 || !long.TryParse(parts[1], out id)) {
                Log.WriteWarning("[moo] ignoring malformed frame");
                return;
            }
            if (parts[0] != "request") {
                Log.WriteWarning(string.Format("[moo] ignoring {0} frame for request {1}", parts[0], id));
                return;
            }
            var msg = new MooMessage() {
                Name        = parts[2],
                ContentType = parts[3] == "-" ? null : parts[3]
            };
            msg.Content.Bytes = frame.AsSpan(nl + 1).ToArray();
            Log.WriteTrace("[moo] request {0} {1}", id, msg.Name);
            // Without this catch, a throwing handler would end the read loop and be reported as a
            // disconnect.
            try {
                RequestReceived?.Invoke(new MooRequestContext(this, id), msg);
            }
            catch (Exception ex) {
                Log.WriteError("[moo] request " + id + " failed: " + ex.ToString());
            }
        }
    }
}

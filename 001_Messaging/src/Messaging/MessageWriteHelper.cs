/*
 * Writes requests and responses through an IMessageEncoder, either on the calling thread or on one
 * background thread. In async mode Start creates the thread, and WriteRequest and WriteResponse
 * only enqueue. The thread dequeues with a timeout so it rechecks the stop flag, encodes each item
 * and reports write errors through Failure. When no thread exists, because syncwrites was set or
 * Stop has run, writes go straight to the encoder on the caller's thread.
 */
using System;

using System.Net.Sockets;
using System.IO;

using System.Threading;

namespace Messaging {
    /**
     * This class handles writing objects to a stream.
     **/
    public class MessageWriteHelper : IDisposable {
        private Thread _t = null;
        private bool _stop = false;
        private object _lock = new object();
        private MessagingWorkQueue<_Message> _q = new MessagingWorkQueue<_Message>();
        /// <summary>
        /// Dequeue timeout. MessageClient and MessageServer both pass 200 ms, which bounds how long
        /// an idle thread takes to notice a stop.
        /// </summary>
        private TimeSpan? _span;
        private IMessageEncoder _enc;
        
        private bool _syncwrites;

        public MessageWriteHelper(IMessageEncoder enc, bool syncwrites, TimeSpan towait) {
            _span = towait;
            _syncwrites = syncwrites;
            _enc = enc;
        }

        private struct _Message {
            public bool IsRequest;
            public IMessage Message;
            public bool IsFinal;
            public int RequestId;
        }

        public void WriteRequest(IMessage m, int requestId) {
            // A null thread means sync mode or stopped. The message is then encoded here, and any
            // encoder exception goes to the caller rather than to Failure.
            if(_t != null) {
                _q.Enqueue(new _Message() { IsRequest = true, RequestId = requestId, Message = m});
            } else {
                _enc.EncodeRequest(m, requestId);
            }
        }
        public void WriteResponse(IMessage m, bool isFinal, int requestId) {
            if(_t != null) {
                _q.Enqueue(new _Message() { IsRequest = false, IsFinal = isFinal, RequestId = requestId, Message = m});
            } else {
                _enc.EncodeResponse(m, isFinal, requestId);
            }
        }

        public void Start() {
            lock(_lock) {
                // In sync mode Start does nothing and _t stays null, so every write is encoded
                // directly.
                if(!_syncwrites) {
                    // Starting twice in async mode throws. Stop clears _t, so Start can run again
                    // afterwards.
                    if(_t != null) {
                        throw new InvalidOperationException();
                    }
                    _stop = false;
                    // Runs as a background thread with a 256 KB stack, so it does not keep the
                    // process alive.
                    _t = new Thread(new ThreadStart(_Go), 256 * 1024);
                    _t.IsBackground = true;
                    _t.Start();
                }
            }
        }
        private void _Go() {
            _Message m = new _Message();
            // _stop is checked once per pass. After Stop the thread finishes the item in hand and
            // leaves within one timeout, and items still queued are not written.
            while(!_stop) {
                bool got = true;
                if(_span == null) {
                    _q.Dequeue(out m);
                } else {
                    if(!_q.Dequeue(out m, _span.Value)) {
                        got = false;
                    }
                }
                if(got) {
                    try {
                        if(m.IsRequest) {
                            _enc.EncodeRequest(m.Message, m.RequestId);
                        } else {
                            _enc.EncodeResponse(m.Message, m.IsFinal, m.RequestId);
                        }
                    } catch(SocketException e) {
                        if(Failure != null) {
                            Failure(e);
                        }
                    } catch(IOException e) {
                        if(Failure != null) {
                            Failure(e);
                        }
                    } catch(ObjectDisposedException e) {
                        if(Failure != null) {
                            Failure(e);
                        }
                    } catch(NotSupportedException e) {
                        // can happen if sending to a device where network adapter has just changed
                        if(Failure != null) {
                            Failure(e);
                        }
                    } catch(Exception e) {
                        // bug if we get here!
                        try {
                            // Any other exception logs the message and the error, reports it
                            // through Failure, then ends the thread.
                            Base.Log.WriteWarning("Message: --------------------------\n" + StringMessageWriter.MessageToStringForLog(m.Message) + "\n-----------------------------------------------");
                        } catch {
                            // ignore
                        }
                        Base.Log.WriteWarning("Error Writing message to socket: " + e);
                        if(Failure != null) {
                            Failure(e);
                        }
                        break;
                    }
                }
            }
        }

        public void Stop() {
            Stop(false);
        }

        public void Stop(bool wait) {
            Thread t = null;
            lock(_lock) {
                _stop = true;
                if(!_syncwrites) {
                    // Clearing _t switches later writes to the direct path.
                    t = _t;
                    _t = null;
                }
            }
            // Joins only when asked and a thread existed. Because of the timeout, the thread wakes
            // within that span to see _stop.
            if(wait && _span != null && t != null) {
                t.Join();
            }
        }

        public void Dispose() {
            Stop();
        }

        public event MessageWriteFailure Failure;

    }
}

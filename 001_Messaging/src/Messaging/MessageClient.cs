/*
 * Sends requests through a MessageWriteHelper and matches decoded responses to callbacks by
 * request id. SendRequest with a callback takes the next id under _lock, stores the callback, then
 * hands the request to the writer. DispatchMessages, looping on some thread, reads responses from
 * the decoder, invokes the matching callback and drops it once a final response arrives. Responses
 * with no stored callback go to UnhandledMessage. SendSyncRequest returns only if DispatchMessages
 * is running on another thread.
 */
using System;
using System.Threading;
using Base;

using System.Collections.Generic;

namespace Messaging {

    /**
     * Like the MessageServer, this class can be used to dispatch messages. not thread safe.
     * 
     **/
    public class MessageClient : IDisposable, IMessageClient {
        private bool _isdisposed = false;
        private IMessageDecoder _dec;

        private IMessageEncoder _enc;
        private bool _stop = false;
        private MessageWriteHelper _writethread;

        public event MessageWriteFailure WriteFailure;
        public event MessageResponseCallback UnhandledMessage;

        public MessageClient(IMessageDecoder dec, IMessageEncoder enc): this(dec, enc, false) {
        }

        private object _lock = new object();

        public MessageClient(IMessageDecoder dec, IMessageEncoder enc, bool syncwrites) {
            _dec = dec;
            _enc = enc;
            _writethread = new MessageWriteHelper(enc, syncwrites, new TimeSpan(0, 0, 0, 0, 200));
            _writethread.Failure += new MessageWriteFailure(_writethread_Failure);
            _writethread.Start();
        }

        private void _writethread_Failure(Exception e) {
            if(WriteFailure != null) {
                WriteFailure.Invoke(e);
            }
        }

        
        public void SendRequest(IMessage m) {
            m.Validate(m.MessageTypeName);
            // Writes from different callers are serialized on the encoder object before they reach
            // the writer, which in sync mode encodes on this thread.
            lock(_enc) {
                // Id 0 marks a request with no callback. Callback ids start at 1, so a response
                // carrying id 0 finds no entry and reaches UnhandledMessage.
                _writethread.WriteRequest(m, 0);
            }
            if(!MessageHelper.IsMuted(m)) {
                Log.WriteTrace("SENT " + StringMessageWriter.MessageToStringForLog(m));
            }
        }

        /// <summary>
        /// Next id to hand out. It is read and incremented only under _lock, and it starts at 1 so
        /// stored callbacks do not take id 0.
        /// </summary>
        private int _responseId = 1;
        private Dictionary<int, MessageResponseCallback> _pendingResponses = new Dictionary<int, MessageResponseCallback>();

        public void SendRequest<T>(IMessage m, Action<T> cb) where T: class, IMessage {
            SendRequest(m, delegate(IMessage mp, bool isfinal) {
                // The as-cast yields null when the response is not a T, so cb receives null rather
                // than an exception.
                cb(mp as T);
            });
        }

        public void SendRequest(IMessage m, MessageResponseCallback cb) {
            m.Validate(m.MessageTypeName);
            // this allows the caller to invoke the request back on the callers context
            var ctx = SynchronizationContext.Current;

            int now;
            lock(_lock) {
                now = _responseId++;
                // With a context, the stored callback posts to it, so cb runs on the caller's
                // context rather than the dispatch thread. For example, a request sent from a UI
                // thread gets its callback queued back onto that UI thread.
                if(ctx == null) {
                    _pendingResponses[now] = cb;
                } else {
                    _pendingResponses[now] = delegate(IMessage mm, bool isf) {
                        ctx.Post(delegate(object _) { 
                            cb(mm,isf);
                        }, null);
                    };
                }
            }
            lock(_enc) {
                _writethread.WriteRequest(m, now);
            }
            if(!MessageHelper.IsMuted(m)) {
                Log.WriteTrace("SENT " + StringMessageWriter.MessageToStringForLog(m));
            }
        }

        public void StopDispatchingMessages(bool wait) {
            // Only sets the flag the dispatch loop checks between messages. A loop blocked in
            // DecodeResponse leaves only after that call returns. The writer is stopped here too.
            _stop = true;
            _writethread.Stop(wait);
        }

        public void StopDispatchingMessages() {
            StopDispatchingMessages(false);
        }

        public void DispatchMessages() {
            _stop = false;
            while(!_stop) {
                int requestid;
                bool isfinal;
                IMessage m = _dec.DecodeResponse(out requestid, out isfinal);
                // A null from the decoder ends the loop, the same as reaching the end of input.
                if(m == null) {
                    break;
                }
                if(!MessageHelper.IsMuted(m)) {
                    Log.WriteTrace("GOT " + StringMessageWriter.MessageToStringForLog(m));
                }
                MessageResponseCallback r;
                bool found;
                lock(_lock) {
                    found = _pendingResponses.TryGetValue(requestid, out r);
                }
                // The callback runs outside _lock so it can send further requests. Its entry is
                // removed only after a final response, so partial responses with the same id keep
                // reaching it.
                if(found) {
                    r(m, isfinal);
                    if(isfinal) {
                        lock(_lock) {
                            _pendingResponses.Remove(requestid);
                        }
                    }
                } else if(UnhandledMessage != null) {
                    // Unmatched messages are reported as final because no request is tracking
                    // them.
                    UnhandledMessage(m, true);
                }
            }
        }

        public IMessage SendSyncRequest(IMessage m) {
            using AutoResetEvent a = new AutoResetEvent(false);
            IMessage ret = null;
            // Validates with an empty prefix here, then validates again with the type name inside
            // SendRequest.
            m.Validate("");
            SendRequest(m, delegate(IMessage mp, bool isFinal) {
                if(isFinal) {
                    ret = mp;
                    a.Set();
                }
            });
            // Blocks until a final response arrives. Partial responses are ignored, and ret holds
            // the final message.
            a.WaitOne();
            return ret;
        }

        public void Dispose() {
            lock(_lock) {
                // A second Dispose returns at once. Disposing only stops the writer and sets the
                // dispatch flag; it does not close the decoder or encoder.
                if(_isdisposed) return;
                _isdisposed = true;
                StopDispatchingMessages();
            }
        }
    }
}

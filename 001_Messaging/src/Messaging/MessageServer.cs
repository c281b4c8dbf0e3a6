/*
 * Runs the server side of the protocol. DispatchRequests reads requests from the decoder and hands
 * each one to DispatchRequest subscribers, wrapped in a new RequestContext that carries its id.
 * Responses go out through a shared MessageWriteHelper. Each context subscribes to the server's
 * private Died event until it sends a final response, so closing the server lets unfinished
 * contexts raise their own Died. Close runs once and shuts down the encoder and writer after that
 * notification.
 */
using System;
using System.Net.Sockets;
using Base;

namespace Messaging {
    public delegate void MessageWriteFailure(Exception e);
    public delegate void MessageDispatchCallback(IRequestContext md, IMessage m);
    public delegate void MessageServerDiedDelegate();
    /**
     * This is a class that can be used to dispatch messages on the server side of a message protocol.
     *
     **/
    public class MessageServer : IDisposable {
        private bool _closed = false;
        private event MessageServerDiedDelegate Died;

        public event MessageDispatchCallback DispatchRequest;

        public void Close() {
            lock(_lock) {
                if(_closed) return;
                _closed = true;
                // Died fires before the encoder and writer are shut. Only contexts that have not
                // sent a final response are still subscribed to it.
                if(Died != null) {
                    Died();
                }
                Stop();
                // Failures from both close steps are swallowed, so a failure in the first does not
                // skip the second.
                try {
                    _enc.Close();
                } catch {
                    // ignore
                }
                try {
                    _thread.Stop();
                } catch {
                    // ignore
                }
            }
        }

        public void Dispose() {
            Close();
        }

        /// <summary>
        /// Binds one request id to the server, so a handler can answer later, possibly several
        /// times with non-final responses before the final one.
        /// </summary>
        public class RequestContext : IRequestContext {
            private int _requestid;
            private MessageServer _dis;
            private bool _sentfinal = false;
            public event RequestContextDiedDelegate Died;
            public RequestContext(MessageServer dis, int requestid) {
                _requestid = requestid;
                _dis = dis;
                _dis.Died += new MessageServerDiedDelegate(_dis_Died);
            }

            void _dis_Died() {
                _dis.Died -= _dis_Died;
                if(Died != null) {
                    Died(this);
                }
            }
            public void SendResponse(IMessage m, bool isFinal) {
                if(isFinal) {
                    // Only one final response is allowed per context. A second one throws before
                    // anything is written.
                    if(_sentfinal) {
                        throw new InvalidOperationException("can't send multiple final requests on same rcx");
                    }
                    // After this unsubscribe, a later Close no longer raises Died for a request
                    // that has finished. Delegate equality compares target and method, so a new
                    // delegate instance removes the stored one.
                    _dis.Died -= new MessageServerDiedDelegate(_dis_Died);
                    _sentfinal = true;
                }
                m.Validate(m.MessageTypeName);
                _dis._thread.WriteResponse(m, isFinal, _requestid);
                if(!MessageHelper.IsMuted(m)) {
                    Log.WriteTrace("SENT " + StringMessageWriter.MessageToStringForLog(m));
                }
            }
            public void SendResponse(IMessage m) {
                SendResponse(m, true);
            }
        }
        
        
        private bool _stop = false;
        private IMessageDecoder _dec;
        private IMessageEncoder _enc;
        private MessageWriteHelper _thread;
        private object _lock = new object();

        public MessageServer(IMessageDecoder dec, IMessageEncoder enc, bool syncwrites) {
            _dec = dec;
            _enc = enc;
            _thread = new MessageWriteHelper(enc, syncwrites, new TimeSpan(0, 0, 0, 0, 200));
            _thread.Start();
        }

        public MessageServer(IMessageDecoder dec, IMessageEncoder enc): this(dec, enc, false) {}
        
        private void _DispatchRequest(IMessage m, int requestId) {
            RequestContext rc = new RequestContext(this, requestId);
            if(DispatchRequest != null) {
                DispatchRequest(rc, m);
            }
        }

        public void Stop() {
            // Only sets the flag. DispatchRequests leaves after its current decode and dispatch
            // return.
            _stop = true;
        }
        
        public void DispatchRequests() {
            _stop = false;
            while(!_stop) {
                int requestid;
                IMessage m = _dec.DecodeRequest(out requestid);
                if(m == null) {
                    break;
                }
                // A throwing handler is logged, and the loop goes on with the next request instead
                // of ending.
                try {
                    if(!MessageHelper.IsMuted(m)){
                        Log.WriteTrace("GOT " + StringMessageWriter.MessageToStringForLog(m));
                    }
                    _DispatchRequest(m, requestid);
                } catch(Exception e) {
                    Log.WriteError("Error processing message of type: " + m.MessageTypeName + ":\n" + e.ToString());
                }
            }
        }
        public void SendUnsolicitedResponse(IMessage m) {
            // Sent with id 0 and the final flag, so the client finds no matching request for it.
            _thread.WriteResponse(m, true, 0);
        }

    }
}

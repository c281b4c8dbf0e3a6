/*
 * Thread-safe FIFO queue used by the writer thread. All access locks the inner queue, and Enqueue
 * pulses one waiter. Dequeue either blocks until an item arrives or waits at most a given time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Messaging {
    internal class MessagingWorkQueue<T> {
        private Queue<T> _q = new Queue<T>();
        public MessagingWorkQueue() {}
        public void Enqueue(T data) {
            lock(_q) {
                _q.Enqueue(data);
                Monitor.Pulse(_q);
            }
        }
        public int Count {
            get { lock(_q) { return _q.Count; } }
        }
        public void Dequeue(out T ret) {
            lock(_q) {
                if(_q.Count != 0) {
                    ret = _q.Dequeue();
                } else {
                    // Monitor.Wait without a timeout returns true, so this keeps waiting until an
                    // item is actually present.
                    while(!Monitor.Wait(_q) || _q.Count ==0) {}
                    ret = _q.Dequeue();
                }
            }
        }

        public bool Dequeue(out T ret, System.TimeSpan towait) {
            ret = default(T);
            lock(_q) {
                if(_q.Count != 0) {
                    ret = _q.Dequeue();
                    return true;
                } else {
                    // A zero or negative wait returns false at once. Otherwise it waits once, and
                    // waking to an empty queue also returns false.
                    if(towait > new TimeSpan(0)) {
                        if(Monitor.Wait(_q, towait) && _q.Count != 0) {
                            ret = _q.Dequeue();
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}

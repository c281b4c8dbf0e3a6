using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
    /// <summary>
    /// The thread that asked for work: Post runs an action back on its SynchronizationContext
    /// where it has one, else on the thread pool.
    /// </summary>
    public class CallingThread
    {
        private SynchronizationContext _ctx;

        private CallingThread(SynchronizationContext ctx)
        {
            _ctx = ctx;
        }

        public static CallingThread Current
        {
            get { return new CallingThread(SynchronizationContext.Current); }
        }

        public void Post(Action action)
        {
            if (_ctx != null)
                _ctx.Post(_ => action(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => action());
        }

        public void DoThreadPoolWork(Action<CallingThread> work)
        {
            ThreadPool.QueueUserWorkItem(_ => work(this));
        }

        public void AddOneShotTimer(int ms, Action action)
        {
            Task.Delay(ms).ContinueWith(_ => Post(action));
        }
    }

    /// <summary>
    /// Calls each handler on the CallingThread that added it.
    /// </summary>
    public class CallingThreadEvent<T> where T : Delegate
    {
        private List<KeyValuePair<T, CallingThread>> _handlers = new List<KeyValuePair<T, CallingThread>>();

        public void Add(T handler)
        {
            lock (_handlers)
                _handlers.Add(new KeyValuePair<T, CallingThread>(handler, CallingThread.Current));
        }

        public void Remove(T handler)
        {
            lock (_handlers)
                _handlers.RemoveAll(h => h.Key == handler);
        }

        public void Invoke(Action<T> call)
        {
            lock (_handlers)
                foreach (var h in _handlers)
                    h.Value.Post(() => call(h.Key));
        }
    }
}

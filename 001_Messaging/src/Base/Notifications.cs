using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;

namespace Base
{
    public class NetworkReachability
    {
        public enum NetworkStatus
        {
            NotReachable,
            Reachable
        }

        public static readonly NetworkReachability Instance = new NetworkReachability();

        public event Action<NetworkReachability> ReachabilityChanged;

        private NetworkReachability()
        {
            NetworkChange.NetworkAvailabilityChanged += (s, e) => _Changed();
            NetworkChange.NetworkAddressChanged += (s, e) => _Changed();
        }

        public NetworkStatus Status
        {
            get { return NetworkInterface.GetIsNetworkAvailable() ? NetworkStatus.Reachable : NetworkStatus.NotReachable; }
        }

        private void _Changed()
        {
            Log.WriteDebug("[network] reachability changed: " + Status);
            var h = ReachabilityChanged;
            if (h != null)
                h(this);
        }
    }

    /// <summary>
    /// TimeChanged is raised when the system clock is set: the wall clock jumps away from a
    /// monotonic clock.
    /// </summary>
    public class SystemNotification
    {
        public static readonly SystemNotification Instance = new SystemNotification();

        public event Action TimeChanged;

        private Stopwatch _mono = Stopwatch.StartNew();
        private DateTime _start = DateTime.UtcNow;
        private Timer _timer;

        private SystemNotification()
        {
            _timer = new Timer(_ => _Check(), null, 1000, 1000);
        }

        private void _Check()
        {
            var drift = DateTime.UtcNow - (_start + _mono.Elapsed);
            if (Math.Abs(drift.TotalSeconds) < 2)
                return;
            _start = DateTime.UtcNow - _mono.Elapsed;
            Log.WriteDebug("[time] system clock changed by " + drift);
            var h = TimeChanged;
            if (h != null)
                h();
        }
    }
}

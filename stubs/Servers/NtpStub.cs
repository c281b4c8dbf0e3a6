// Stand-in for the NTP time server (pool.ntp.org) that RealTime asks for the time. It runs only
// when --ntp-offset-ms <milliseconds> is given, so stand-ins started without it (as the other
// parts' tests do, in parallel processes) leave UDP port 123 free. It listens on UDP
// 127.0.0.1:123 (binding it needs root) and answers each 48-byte request with this machine's clock
// plus the offset in the transmit timestamp, 100 ms later, about a network round trip, so that a
// fetch stays in flight for a while as it does against a real server.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public static class NtpStub
    {
        public static void Start(string[] args)
        {
            int i = Array.IndexOf(args, "--ntp-offset-ms");
            if (i < 0)
                return;
            long offset = long.Parse(args[i + 1], CultureInfo.InvariantCulture);
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123));
            new Thread(() => _Serve(udp, offset)) { IsBackground = true }.Start();
        }

        private static void _Serve(UdpClient udp, long offset)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref from);
                if (request.Length != 48)
                    continue;
                Thread.Sleep(100);
                var reply = new byte[48];
                reply[0] = 0x1C; // LI = 0, VN = 3, Mode = 4 (server)
                reply[1] = 1; // stratum
                Array.Copy(request, 40, reply, 24, 8); // originate timestamp = the client's transmit timestamp
                // Seconds since 1900 in the high 32 bits, the fraction of a second in the low 32.
                ulong ms = (ulong)(DateTime.UtcNow.AddMilliseconds(offset) - new DateTime(1900, 1, 1)).TotalMilliseconds;
                ulong stamp = (ms / 1000 << 32) | ((ms % 1000) << 32) / 1000;
                for (int b = 0; b < 8; b++)
                    reply[40 + b] = (byte)(stamp >> (56 - 8 * b));
                udp.Send(reply, reply.Length, from);
            }
        }
    }
}

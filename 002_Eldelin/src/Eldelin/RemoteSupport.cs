/*
 * Opens an outbound remote-support connection and answers requests arriving over it by dispatching
 * them to named commands, and gathers shell diagnostics as JSON. The constructor returns
 * immediately; connecting runs on a background task that creates the Moo connection, subscribes
 * handlers and starts it. A setup failure, a disconnect or an exit request tears the connection
 * down through Dispose, which leaves _moo null.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Zalsabex.Moo;

namespace Eldelin {

    public class RemoteSupport {

        private string                 _url;
        /// <summary>
        /// Set only after the transport is connected; null before that and after Dispose, which is
        /// why Dispose checks it.
        /// </summary>
        private MooConnection          _moo;

        public RemoteSupport(string url) {
            _url = url;
            var u = new Uri(url);
            Task.Run(async () => {
                try {
                    if (u.Scheme == "ws" || u.Scheme == "wss") {
                        // Raises the per-host connection limit for this endpoint to 20 before
                        // connecting.
                        System.Net.ServicePointManager.FindServicePoint(u).ConnectionLimit = 20;

                        var ws = new ClientWebSocket();

                        try {
                            // The connect is cancelled after 5000 ms; on any failure the socket is
                            // disposed and the error reaches the outer catch, which logs it and
                            // disposes.
                            await ws.ConnectAsync(u, new CancellationTokenSource(5000).Token);
                        } catch {
                            ws.Dispose();
                            throw;
                        }
    
                        _moo = new MooConnection(new MooClientWebSocketTransport(ws));
                    } else if (u.Scheme == "mootcp") {
                        // mootcp://host:port/path/<uuid>
                        var tcp  = new System.Net.Sockets.TcpClient(u.Host, u.Port);
                        // For a path /cmd/id, path[0] is the command, written first as UTF-8, and
                        // path[1] is the identifier, decoded to a GUID and sent as its 16 raw
                        // bytes.
                        var path = u.AbsolutePath.Substring(1).Split('/');
                        var cmd  = Encoding.UTF8.GetBytes(path[0]);
                        await tcp.GetStream().WriteAsync(cmd, 0, cmd.Length);
                        Guid g;
                        // An identifier that does not decode closes the socket and ends setup with
                        // no connection.
                        if (!UID.TryDecodeGUID(path[1], out g)) {
                            tcp.Close();
                            Dispose();
                            return;
                        }
                        await tcp.GetStream().WriteAsync(g.ToByteArray(), 0, 16);
                        _moo = new MooConnection(new MooSocketTransport(tcp.Client));
                    }

                    // Handlers are attached before Start so no request or disconnect is missed.
                    _moo.RequestReceived += this.ev_command;
                    _moo.Disconnected    += reason => Dispose();
                    _moo.Start();
                }
                catch (Exception ex) {
                    Log.WriteError("[remotesupport] " + ex.ToString());
                    Dispose();
                }
            });
        }

        /// <summary>
        /// Private teardown: errors from disposing the connection are swallowed and the field is
        /// always cleared, so calling it more than once does no harm.
        /// </summary>
        void Dispose() {
            try {
                if (_moo != null)
                    _moo.Dispose();
            }
            catch { }
            _moo = null;
        }

        /// <summary>
        /// Replies InvalidRequest for unknown names; a command that throws is answered with
        /// UnexpectedError carrying the message and stack trace.
        /// </summary>
        private void ev_command(MooRequestContext cx, MooMessage msg) {
            try {
                string method = msg.Name;
                if (method == "exit") {
                    Dispose();
                    return;
                }
                var cmd = RemoteSupportCommands.Instance.Get(method);
                if (cmd == null) {
                    cx.Complete("InvalidRequest");
                    return;
                }
                cmd.Action(cx, msg);
            } catch (Exception ex) {
                cx.Complete("UnexpectedError", new JDictionary() { { "message", ex.Message }, { "stacktrace", ex.StackTrace } });
            }
        }

        /// <summary>
        /// The result always holds command and args; exitcode is added when the process runs,
        /// stdout and stderr only when non-whitespace, and error with the message when running
        /// throws, in which case exitcode is absent.
        /// </summary>
        static JDictionary run(string cmd, string args) {
            var ret = new JDictionary() { { "command", cmd }, { "args", args } };
            try {
                string stdout, stderr;
                ret["exitcode"] = Utils.RunProcess(cmd, args, out stdout, out stderr);
                if (!String.IsNullOrWhiteSpace(stdout)) ret["stdout"] = stdout;
                if (!String.IsNullOrWhiteSpace(stderr)) ret["stderr"] = stderr;
            } catch (Exception ex) {
                ret["error"] = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Returns one result object per command in a fixed order; because run catches its own
        /// errors, a failing command appears as an entry instead of ending the list.
        /// </summary>
        public static JList GetSystemInfo() {
            var ret = new JList();
            try {
                ret.Add(run("cat",     "/etc/resolv.conf"));
                ret.Add(run("uptime",  null));
                ret.Add(run("df",      "-h"));
                ret.Add(run("mount",   null));
                ret.Add(run("ls",      "-l /sys/block/"));
                ret.Add(run("ifconfig","-a"));
                ret.Add(run("netstat", "-na"));
                ret.Add(run("netstat", "-nr"));
                ret.Add(run("aplay",   "-l"));
                ret.Add(run("cat",     "/proc/asound/card*/stream0"));
                ret.Add(run("cat",     "/proc/asound/card1/stream0"));
                ret.Add(run("cat",     "/proc/asound/card2/stream0"));
                ret.Add(run("cat",     "/proc/asound/card3/stream0"));
                ret.Add(run("cat",     "/proc/asound/card4/stream0"));
                ret.Add(run("cat",     "/proc/asound/card5/stream0"));
                ret.Add(run("cat",     "/proc/asound/card6/stream0"));
                ret.Add(run("cat",     "/proc/asound/card7/stream0"));
                ret.Add(run("cat",     "/proc/cpuinfo"));
                return ret;
            } catch (Exception ex) {
                Log.WriteError("[clientsupport] " + ex.ToString());
                return ret;
            }
        }
    }
}

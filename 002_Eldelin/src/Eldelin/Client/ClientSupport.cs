/*
 * Builds a support zip of system information, command output, log files, settings and
 * caller-supplied data, and provides a push command that uploads the package. Other code registers
 * providers with AddClientInfoDelegate and AddClientFilesDelegate. DumpSupportPackage calls every
 * registered provider each time it builds a package, so a provider added later is missing from
 * earlier dumps. Init must run first so that zip entry names are encoded as UTF-8 and the upload
 * command is registered. The command handler starts an upload, calls DumpSupportPackage, streams
 * the resulting file and deletes it, while run and _GetAdditionalSystemInfo produce the
 * shell-command part of system_info.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Base;
using Base.IO;
using ICSharpCode.SharpZipLib.Zip;
using Zalsabex.Exceptions;
using Eldelin.JSONExtensions;

namespace Eldelin.Client {
    public static class ClientSupport {


        /// <summary>
        /// Providers of titled text sections; each returned (title, body) pair becomes a separate
        /// section of system_info.txt, appended in registration order.
        /// </summary>
        static List<Func<IEnumerable<Tuple<string,string>>>> _getclientinfo = new List<Func<IEnumerable<Tuple<string,string>>>>();
        /// <summary>
        /// Providers of extra files as (folder, file name, contents); each item becomes one zip
        /// entry named folder/name after both parts go through CleanPath.
        /// </summary>
        static List<Func<IEnumerable<Tuple<string, string, byte[]>>>> _getclientfiles = new List<Func<IEnumerable<Tuple<string, string, byte[]>>>>();

        /// <summary>
        /// Null is rejected so the dump loop can call every stored delegate without checking;
        /// duplicates are not filtered, so adding the same delegate twice emits its sections twice.
        /// </summary>
        public static void AddClientInfoDelegate(Func<IEnumerable<Tuple<string, string>>> getclientinfo) {
            if (getclientinfo == null) throw new ArgumentNullException();
            _getclientinfo.Add(getclientinfo);
        }

        /// <summary>
        /// Same rule as for info providers: null throws, and every added delegate is called on each
        /// dump.
        /// </summary>
        public static void AddClientFilesDelegate(Func<IEnumerable<Tuple<string, string, byte[]>>> getclientfile) {
            if (getclientfile == null) throw new ArgumentNullException();
            _getclientfiles.Add(getclientfile);
        }

        /// <summary>
        /// Writes the package to a new file under &lt;data dir&gt;/Temp and returns its path; the
        /// caller owns the file and must delete it. Entry order is system_info.txt,
        /// var-log-messages.txt, dmesg.txt, Zalsabex logs, RAATServer logs, provider files,
        /// Zalsabex settings, registry, RAATServer settings. With pullraatserver false both
        /// RAATServer folders are skipped.
        /// </summary>
        public static string DumpSupportPackage(bool pullraatserver = true) {
            string datadir = Utils.GetLocalApplicationDataDirectory();
            // The RAATServer directory is a sibling of the data directory: for a data directory
            // /data/App it is /data/RAATServer.
            string raatdir = Path.Combine(Path.GetDirectoryName(datadir), "RAATServer");

            LongPathDirectory.CreateDirectory(Path.Combine(datadir, "Temp"));
            // A fresh GUID in the name keeps concurrent dumps from writing to the same file.
            var tempzip = Path.Combine(Path.Combine(datadir, "Temp"), "Logs-" + Guid.NewGuid().ToString() + ".zip");
            try {
                using (FileStream zip_file = File.OpenWrite(tempzip))
                using (ZipOutputStream zip = new ZipOutputStream(zip_file)) {
                    // Failures from here on are caught below and recorded as
                    // ERROR_GETTING_FILES.txt, so a partial package is still returned with the
                    // entries written before the failure.
                    try {
                        var ei = ExceptionUtils.SysInfoToString();
                        string etcdir;
                        // Computed before the provider sections but appended after them; null
                        // means the command sweep failed and nothing is added.
                        var additionalsysinfo = _GetAdditionalSystemInfo();
                        foreach (var fn in _getclientinfo) {
                            foreach (var disp in fn()) {
                                // Each section is a newline, the title, a dashed rule, the body
                                // and two newlines.
                                ei += "\n" + disp.Item1 + "\n--------------------------------------------------------------------------------------\n" + disp.Item2 + "\n\n";
                            }
                        }
                        if (additionalsysinfo != null) {
                            ei += "\n" + additionalsysinfo;
                        }
                        var bytes = Encoding.UTF8.GetBytes(ei);
                        var entry = new ZipEntry("system_info.txt");
                        zip.PutNextEntry(entry);
                        zip.Write(bytes, 0, bytes.Length);

                        // The system log is included only when both paths exist, the image_info
                        // marker and the log itself.
                        if (File.Exists("/zalsabex/sys/image_info") && File.Exists("/var/log/messages")) {
                            entry = new ZipEntry("var-log-messages.txt");
                            zip.PutNextEntry(entry);
                            // The share flags let the file be read while other processes keep
                            // writing, rotating or deleting it.
                            using (var txt = File.Open("/var/log/messages", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.Write)) {
                                txt.CopyTo(zip);
                            }
                        }

                        // dmesg has its own catch, so a missing or failing command is only logged
                        // and the rest of the package is still built; a nonzero exit code leaves
                        // the entry out.
                        try {
                            string dmesg;
                            if (Utils.RunProcess("dmesg", null, out dmesg) == 0) {
                                entry = new ZipEntry("dmesg.txt");
                                zip.PutNextEntry(entry);
                                byte[] text = Encoding.UTF8.GetBytes(dmesg);
                                zip.Write(text, 0, text.Length);
                            }
                        } catch (Exception ex) {
                            Log.WriteError("[clientsupport] " + ex.ToString());
                        }

                        etcdir = Path.Combine(datadir, "Logs");
                        if (Directory.Exists(etcdir)) {
                            foreach (var etcfile in Directory.GetFiles(etcdir)) {
                                // Only the top level of the directory is read, and files whose
                                // names start with an underscore are left out.
                                if (etcfile.Length > 0 && Path.GetFileName(etcfile)[0] != '_') {
                                    entry = new ZipEntry("ZalsabexLogs/" + Path.GetFileName(etcfile));
                                    zip.PutNextEntry(entry);
                                    using (var txt = File.Open(etcfile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.Write)) {
                                        txt.CopyTo(zip);
                                    }
                                }
                            }
                        }

                        if (pullraatserver) {
                            etcdir = Path.Combine(raatdir, "Logs");
                            if (Directory.Exists(etcdir)) {
                                foreach (var etcfile in Directory.GetFiles(etcdir)) {
                                    if (etcfile.Length > 0 && Path.GetFileName(etcfile)[0] != '_') {
                                        entry = new ZipEntry("RAATServerLogs/" + Path.GetFileName(etcfile));
                                        zip.PutNextEntry(entry);
                                        using (var txt = File.Open(etcfile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.Write)) {
                                            txt.CopyTo(zip);
                                        }
                                    }
                                }
                            }
                        }


                        foreach (var fn in _getclientfiles) {
                            foreach (var item in fn()) {
                                // Folder and name are cleaned separately before being joined with
                                // a slash.
                                var path = ZalsabexPushCommonHelpers.CleanPath(item.Item1);
                                var name = ZalsabexPushCommonHelpers.CleanPath(item.Item2);
                                entry = new ZipEntry(path + "/" + name);
                                zip.PutNextEntry(entry);
                                // Contents are written as one block; a null byte array throws here
                                // and ends collection through the catch below.
                                zip.Write(item.Item3, 0, item.Item3.Length);
                            }
                        }

                        etcdir = Path.Combine(datadir, "Settings");
                        if (Directory.Exists(etcdir)) {
                            // Unlike the log folders, settings files are taken without the
                            // underscore filter.
                            foreach (var etcfile in Directory.GetFiles(etcdir)) {
                                entry = new ZipEntry("ZalsabexSettings/" + Path.GetFileName(etcfile));
                                zip.PutNextEntry(entry);
                                using (var txt = File.Open(etcfile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.Write)) {
                                    txt.CopyTo(zip);
                                }
                            }
                        }

                        etcdir = Path.Combine(datadir, "Database", "Registry");
                        if (Directory.Exists(etcdir)) {
                            foreach (var etcfile in Utils.IterateFilesRecursively(etcdir)) {
                                // Entry names keep the path below the registry directory: for
                                // etcdir /d/Database/Registry and file
                                // /d/Database/Registry/a/b.db, the Substring skips the directory
                                // and its separator, giving ZalsabexRegistry/a/b.db; backslashes
                                // become slashes so Windows paths nest the same way.
                                entry = new ZipEntry("ZalsabexRegistry/" + etcfile.Substring(etcdir.Length + 1).Replace('\\', '/'));
                                zip.PutNextEntry(entry);
                                using (var txt = File.Open(etcfile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.Write)) {
                                    txt.CopyTo(zip);
                                }
                            }
                        }

                        if (pullraatserver) {
                            etcdir = Path.Combine(raatdir, "Settings");
                            if (Directory.Exists(etcdir)) {
                                foreach (var etcfile in Directory.GetFiles(etcdir)) {
                                    entry = new ZipEntry("RAATServerSettings/" + Path.GetFileName(etcfile));
                                    zip.PutNextEntry(entry);
                                    using (var txt = File.Open(etcfile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.Write)) {
                                        txt.CopyTo(zip);
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        // Whatever step failed, the exception text is stored as its own entry.
                        var entry = new ZipEntry("ERROR_GETTING_FILES.txt");
                        zip.PutNextEntry(entry);
                        byte[] text = Encoding.UTF8.GetBytes(ex.ToString());
                        zip.Write(text, 0, text.Length);
                    }
                }
                // The path is returned only after the using blocks have disposed the zip stream,
                // which completes the archive on disk.
                return tempzip;
            } catch {
                // If the archive cannot be created or finished, the partial file is removed, any
                // error from that deletion is ignored and the original exception is rethrown.
                try {
                    File.Delete(tempzip);
                } catch { }
                throw;
            }
        }

        /// <summary>
        /// Must be called before any dump so zip entry names are written as UTF-8; pullraatserver
        /// is captured for every later upload command.
        /// </summary>
        public static void Init(bool pullraatserver) {
            ZipStrings.CodePage = Encoding.UTF8.CodePage;

            // The command handler returns at once; the upload work runs on a thread-pool thread.
            PushCommands.Instance.Register("zalsabex", "upload_logs_and_settings2",
    @"Upload logs to Zalsabex account.
            In: {
                'url'         : string,  // url to send file to
                'description' : string?
            }", (jd) => {
                // The async lambda runs as a fire-and-forget callback, so the try below is the
                // only place its exceptions are handled, and they are only logged.
                ThreadPool.QueueUserWorkItem(async (x) => {
                    try {
                        // The timestamp uses the round-trip format with hyphens and colons
                        // removed, so the file name contains no colons.
                        var fn = string.Format("Logs-{0}-{1}.zip", DeviceMap.Instance.UploadId, DateTime.UtcNow.ToString("o").Replace("-","").Replace(":",""));
                        var up = new RemoteSupportUploader(fn, jd.GetString("url"));
                        // The upload session is opened before the package is built, so a failed
                        // init means no dump is made.
                        await up.Start();

                        var zipfile = DumpSupportPackage(pullraatserver);
                        try {
                            using (var fs = File.OpenRead(zipfile)) {
                                await up.Finish(fs);
                            }
                        }
                        finally {
                            // The temporary zip is deleted whether or not the upload succeeds.
                            File.Delete(zipfile);
                        }
                    }
                    catch (Exception ex) {
                        Log.WriteError("[clientsupport] " + ex.ToString());
                    }
                });
            });
        }

        /// <summary>
        /// Appends one block per command: a failure header with the exit code, or a 'Ran' header on
        /// exit code 0, then stdout and stderr sections only when they hold non-whitespace text,
        /// then a blank line. A thrown exception becomes a single failure line, so one command
        /// never stops the sweep.
        /// </summary>
        static void run(StringBuilder sb, string cmd, string args) {
            try {
                string stdout, stderr;
                var ret = Utils.RunProcess(cmd, args, out stdout, out stderr);
                if (ret != 0) {
                    sb.AppendLine(string.Format("Failed to run '{0} {1}': exit code {2}", cmd, args, ret));
                    if (!String.IsNullOrWhiteSpace(stdout)) {
                        sb.AppendLine("--stdout------------------------------------------------------------------------------");
                        sb.AppendLine(stdout);
                    }
                    if (!String.IsNullOrWhiteSpace(stderr)) {
                        sb.AppendLine("--stderr------------------------------------------------------------------------------");
                        sb.AppendLine(stderr);
                    }
                } else {
                    sb.AppendLine(string.Format("Ran '{0} {1}'", cmd, args));
                    if (!String.IsNullOrWhiteSpace(stdout)) {
                        sb.AppendLine("--stdout------------------------------------------------------------------------------");
                        sb.AppendLine(stdout);
                    }
                    if (!String.IsNullOrWhiteSpace(stderr)) {
                        sb.AppendLine("--stderr------------------------------------------------------------------------------");
                        sb.AppendLine(stderr);
                    }
                }
            } catch (Exception ex) {
                sb.AppendLine(string.Format("Failed to run '{0} {1}': {2}", cmd, args, ex));
            }
            sb.AppendLine("");
        }

        /// <summary>
        /// Runs a fixed sequence of diagnostic commands, including one read for each of sound cards
        /// 0 to 7, and joins their blocks; if anything throws it logs and returns null.
        /// </summary>
        static string _GetAdditionalSystemInfo() {
            try {
                var sb = new StringBuilder();
                run(sb, "cat", "/etc/resolv.conf");
                run(sb, "uptime", null);
                run(sb, "df", "-h");
                run(sb, "mount", null);
                run(sb, "ls", "-l /sys/block/");
                run(sb, "ifconfig", "-a");
                run(sb, "netstat", "-na");
                run(sb, "netstat", "-nr");
                run(sb, "aplay", "-l");
                run(sb, "cat", "/proc/asound/card0/stream0");
                run(sb, "cat", "/proc/asound/card1/stream0");
                run(sb, "cat", "/proc/asound/card2/stream0");
                run(sb, "cat", "/proc/asound/card3/stream0");
                run(sb, "cat", "/proc/asound/card4/stream0");
                run(sb, "cat", "/proc/asound/card5/stream0");
                run(sb, "cat", "/proc/asound/card6/stream0");
                run(sb, "cat", "/proc/asound/card7/stream0");
                run(sb, "cat", "/proc/cpuinfo");
                return sb.ToString();
            } catch (Exception ex) {
                Log.WriteError("[clientsupport] " + ex.ToString());
                return null;
            }
        }
    }
}

using System;
using System.IO;

namespace Base
{
    /// <summary>
    /// Writes each line with its time and level to Logs/log.txt in the local application data
    /// directory, and to the console too when IsLoggingToConsole is set.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        private static string _file;

        public static bool IsLoggingToConsole { get; set; }

        public static void WriteTrace(string text)
        {
            _Write("Trace", text);
        }

        public static void WriteTrace(string format, params object[] args)
        {
            _Write("Trace", String.Format(format, args));
        }

        public static void WriteDebug(string text)
        {
            _Write("Debug", text);
        }

        public static void WriteWarning(string text)
        {
            _Write("Warn", text);
        }

        public static void WriteError(string text)
        {
            _Write("Error", text);
        }

        private static void _Write(string level, string text)
        {
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}", DateTime.Now, level, text);
            lock (_lock)
            {
                if (IsLoggingToConsole)
                    Console.WriteLine(line);
                try
                {
                    if (_file == null)
                    {
                        string dir = Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Logs");
                        Directory.CreateDirectory(dir);
                        _file = Path.Combine(dir, "log.txt");
                    }
                    File.AppendAllText(_file, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalsabex.Exceptions {
    public delegate void UnhandledExceptionEventDelegate(ExceptionInfo info);

    /// <summary>
    /// Handed in by the program: AddHandlerHook joins the handler to exceptions that the program
    /// catches at its own boundaries.
    /// </summary>
    public interface IUnhandledExceptionManagerHooks {
        void AddHandlerHook(Action<Exception> hook);
    }

    public static class ExceptionUtils {
        static Assembly _parent;

        public static Assembly GetParentAssembly() {
            if (_parent == null)
                _parent = Assembly.GetEntryAssembly() ?? typeof(ExceptionUtils).Assembly;
            return _parent;
        }

        public static string SysInfoToString() {
            var sb = new StringBuilder();
            sb.AppendLine("OS:         " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
            sb.AppendLine("Runtime:    " + RuntimeInformation.FrameworkDescription);
            sb.AppendLine("Machine:    " + Environment.MachineName);
            sb.AppendLine("Processors: " + Environment.ProcessorCount);
            sb.AppendLine("Program:    " + Eldelin.Debug.Source + " " + Eldelin.Debug.Version);
            return sb.ToString();
        }

        public static string ExceptionToString(string indent, Exception e, string prefix) {
            var sb = new StringBuilder();
            if (prefix != null)
                sb.Append(indent).AppendLine(prefix);
            sb.Append(indent).AppendLine(e.GetType().FullName + ": " + e.Message);
            if (e.StackTrace != null)
                foreach (var line in e.StackTrace.Split('\n'))
                    sb.Append(indent).AppendLine(line.TrimEnd());
            if (e.InnerException != null)
                sb.Append(ExceptionToString(indent + "    ", e.InnerException, "Inner exception:"));
            return sb.ToString();
        }
    }
}

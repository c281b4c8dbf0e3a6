using System;
using System.Diagnostics;

using Base;

namespace Eldelin
{
   /// <summary>
   /// Restarts the client through the relaunch helper. Intended to be used in the event
   /// that the client must be restarted.
   /// </summary>
   public class Restart
   {
      /// <summary>
      /// Launches the relaunch helper, which restarts the application after this process
      /// has shut down. Only use this if you are positive you need a restart.
      /// </summary>
      /// <param name="args">Optional first-run args to pass to the app after restart</param>
      public static void RestartAppAfterShutdown(params string[] args)
      {
         var sb = new System.Text.StringBuilder();

         // Arguments are the current process id, which the helper can use to tell when this
         // process has exited, then the quoted path and extra args.
         sb.AppendFormat("{0} ", Process.GetCurrentProcess().Id);
         var startup = Utils.ApplicationStartupExePath;
         // Removes a trailing ".exe" before passing the path; this check is case-sensitive.
         if (startup.EndsWith(".exe")) {
            startup = startup.Substring(0, startup.Length - 4);
         }
         _AppendQuoted(sb, startup);
         foreach(string arg in args)
            _AppendQuoted(sb, arg);

         Process.Start(new ProcessStartInfo {
            FileName = Utils.PathForResource("relaunch", false),
            Arguments = sb.ToString(),
            CreateNoWindow = true,
            UseShellExecute = false
         });
      }

      /// <summary>
      /// Quotes the argument by Windows command-line rules: backslashes before a quote or at the
      /// end are doubled, and quotes are escaped.
      /// </summary>
      private static void _AppendQuoted(System.Text.StringBuilder sb, string arg)
      {
         sb.Append('"');
         int backslashes = 0;
         foreach(char c in arg ?? "")
         {
            if(c == '\\') {
               backslashes++;
               continue;
            }
            // A run of n backslashes before a quote becomes 2n+1, so a\" becomes a\\\".
            // Backslashes elsewhere pass through unchanged.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            sb.Append(c);
            backslashes = 0;
         }
         // Trailing backslashes are doubled so they do not escape the closing quote; a trailing
         // space separates the next argument.
         sb.Append('\\', backslashes * 2);
         sb.Append("\" ");
      }
   }
}

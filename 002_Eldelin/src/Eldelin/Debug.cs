using System.Reflection;

using Base;

namespace Eldelin
{
   public class Version
   {
      private System.Version _v;

      public Version(System.Version v)
      {
         _v = v;
      }

      public override string ToString()
      {
         return _v.ToString();
      }
   }

   public static class Debug
   {
      private static AssemblyName _program = (Assembly.GetEntryAssembly() ?? typeof(Debug).Assembly).GetName();

      public static string Source
      {
         get { return _program.Name; }
      }

      public static Version Version
      {
         get { return new Version(_program.Version); }
      }

      public static void WriteTrace(string format, params object[] args)
      {
         Log.WriteTrace(format, args);
      }

      public static void WriteWarning(string text)
      {
         Log.WriteWarning(text);
      }
   }
}

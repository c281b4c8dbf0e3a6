using System;
using System.Collections.Generic;

namespace Eldelin
{
   /// <summary>
   /// The program's command line: -name=value gives value, a bare -name gives "", and a name
   /// that is absent gives null.
   /// </summary>
   public static class EldelinCommandLine
   {
      private static Dictionary<string, string> _args = new Dictionary<string, string>();

      public static void Init(string[] args)
      {
         var d = new Dictionary<string, string>();
         foreach(string arg in args)
         {
            if(!arg.StartsWith("-"))
               continue;
            int eq = arg.IndexOf('=');
            if(eq < 0)
               d[arg.Substring(1)] = "";
            else
               d[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
         }
         _args = d;
      }

      public static string Get(string name)
      {
         string v;
         return _args.TryGetValue(name, out v) ? v : null;
      }
   }
}

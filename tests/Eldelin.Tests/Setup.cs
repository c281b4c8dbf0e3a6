/*
 * Runs once when the test assembly loads, before any test, pointing XDG_DATA_HOME at a new empty
 * temp directory that is deleted at process exit.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Eldelin.Tests
{
   static class Setup
   {
      [ModuleInitializer]
      internal static void Init()
      {
         string dir = Path.Combine(Path.GetTempPath(), "eldelin-tests-" + Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(dir);
         Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
         AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
      }
   }
}

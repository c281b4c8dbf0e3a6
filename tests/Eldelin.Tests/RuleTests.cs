/*
 * Checks command-line option lookup, named boolean bits with their change event, a JSON round trip
 * of a nested dictionary, a registry double read back through a second lookup, and running an
 * external process. The command line, the bits and the registry are process-wide, and Setup makes
 * the tests run one after another.
 */
using System.ComponentModel;

using Base;
using Eldelin.JSONExtensions;
using Xunit;

namespace Eldelin.Tests
{
   public class RuleTests
   {
      [Fact]
      public void CommandLineAndBits()
      {
         // Only -name and -name=value arguments are stored: the bare word plain reads back as
         // null, a flag with no value gives an empty string, and the value keeps everything after
         // the first '='.
         EldelinCommandLine.Init(new[] { "-push2url=http://127.0.0.1:1/a?b=c", "-nopush", "plain", "-rt.on=true" });

         Assert.Equal("http://127.0.0.1:1/a?b=c", EldelinCommandLine.Get("push2url"));
         Assert.Equal("", EldelinCommandLine.Get("nopush"));
         Assert.Null(EldelinCommandLine.Get("pushurl"));
         Assert.Null(EldelinCommandLine.Get("plain"));

         // Since -rt.on=true was given, GetBool returns true even with a false default.
         Assert.True(Bits.Get("rt.on").GetBool(false));
         // An unset bit returns whatever default GetBool is given. Setting Value raises Changed
         // with the same Bit, and later Bits.Get calls return that instance.
         var b = Bits.Get("rt.unset");
         Assert.True(b.GetBool(true));
         Assert.False(b.GetBool(false));
         Bit changed = null;
         b.Changed += x => changed = x;
         b.Value = "false";
         Assert.Same(b, changed);
         Assert.Same(b, Bits.Get("rt.unset"));
         Assert.False(b.GetBool(true));
      }

      [Fact]
      public void JsonRoundTrip()
      {
         var d = new JDictionary
         {
            { "s", "a\"b\u00e9" }, { "i", 42 }, { "big", 5000000000L }, { "f", 1.5 }, { "t", true }, { "n", null },
            { "l", new JList { 1, "x", new JDictionary { { "k", false } } } }
         };
         // The asserts show that an integer that fits comes back as int and a larger one as long.
         // A JSON null and a missing key both read as a null string.
         var back = (JDictionary)JSON.JsonDecode(d.ToOneLine());

         Assert.Equal("a\"b\u00e9", back.GetString("s"));
         Assert.Equal(42, back.GetInt("i"));
         Assert.Equal(5000000000L, back["big"]);
         Assert.Equal(1.5, back["f"]);
         Assert.Equal(true, back["t"]);
         Assert.Null(back.GetString("n"));
         Assert.Null(back.GetString("missing"));
         var l = (JList)back["l"];
         Assert.Equal(1, l[0]);
         Assert.Equal("x", l[1]);
         Assert.Equal(false, ((JDictionary)l[2])["k"]);
      }

      [Fact]
      public void RegistryDoubleKeptAcrossInstances()
      {
         // The key must be absent at the start. A double written through one Get result reads back
         // exactly through another, including 0.1 + 0.2, which is not exactly 0.3.
         Assert.False(EldelinRegistry.Get("Rules", "skew").Exists);
         EldelinRegistry.Get("Rules", "skew").Double = 0.1 + 0.2;
         Assert.Equal(0.1 + 0.2, EldelinRegistry.Get("Rules", "skew").Double);
      }

      [Fact]
      public void RunProcessGivesExitCodeAndOutputAndThrowsForMissingProgram()
      {
         string stdout, stderr;
         // sh writes one line to each stream and exits with 3. RunProcess returns that code and
         // both texts with their newlines, while a program that cannot start throws
         // Win32Exception.
         Assert.Equal(3, Utils.RunProcess("sh", "-c \"echo out; echo err >&2; exit 3\"", out stdout, out stderr));
         Assert.Equal("out\n", stdout);
         Assert.Equal("err\n", stderr);
         Assert.Throws<Win32Exception>(() => Utils.RunProcess("no-such-program-here", null, out stdout));
      }
   }
}

using System;
using System.Collections.Generic;

namespace Eldelin
{
   /// <summary>
   /// A named switch. Its value comes from the command line (-name=value) and can be changed
   /// while running through Value, which raises Changed.
   /// </summary>
   public class Bit
   {
      private string _value;

      public event Action<Bit> Changed;

      internal Bit(string name)
      {
         _value = EldelinCommandLine.Get(name);
      }

      public string Value
      {
         get { return _value; }
         set {
            if(_value == value)
               return;
            _value = value;
            var h = Changed;
            if(h != null)
               h(this);
         }
      }

      public bool GetBool(bool def)
      {
         bool v;
         return bool.TryParse(_value, out v) ? v : def;
      }
   }

   public static class Bits
   {
      private static Dictionary<string, Bit> _bits = new Dictionary<string, Bit>();
      private static Dictionary<string, string> _myinfo = new Dictionary<string, string>();

      public static Bit Get(string name)
      {
         lock(_bits)
         {
            Bit b;
            if(!_bits.TryGetValue(name, out b))
               _bits[name] = b = new Bit(name);
            return b;
         }
      }

      /// <summary>
      /// Keeps this device's info, such as its push id.
      /// </summary>
      public static void SetMyInfo(string key, string value)
      {
         lock(_myinfo)
            _myinfo[key] = value;
      }
   }
}

using System;

using Base;

namespace Eldelin.JSONExtensions
{
   /// <summary>
   /// Reads a key of what JSON.JsonDecode returns; a missing key gives null for GetString.
   /// </summary>
   public static class JSONExtensionMethods
   {
      public static string GetString(this object json, string key)
      {
         object v;
         return ((JDictionary)json).TryGetValue(key, out v) && v != null ? v.ToString() : null;
      }

      public static int GetInt(this object json, string key)
      {
         return Convert.ToInt32(((JDictionary)json)[key]);
      }
   }
}

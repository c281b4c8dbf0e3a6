using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Base
{
    public class JDictionary : Dictionary<string, object>
    {
        /// <summary>
        /// Compact JSON text that JSON.JsonDecode reads back.
        /// </summary>
        public string ToOneLine()
        {
            return JsonSerializer.Serialize<Dictionary<string, object>>(this);
        }
    }

    public class JList : List<object>
    {
    }

    public static class JSON
    {
        /// <summary>
        /// Gives a JDictionary, JList, string, int, long, double, bool or null.
        /// </summary>
        public static object JsonDecode(string text)
        {
            using (var doc = JsonDocument.Parse(text))
                return _Convert(doc.RootElement);
        }

        private static object _Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new JDictionary();
                    foreach (var p in e.EnumerateObject())
                        d[p.Name] = _Convert(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new JList();
                    foreach (var v in e.EnumerateArray())
                        l.Add(_Convert(v));
                    return l;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    int i;
                    long n;
                    if (e.TryGetInt32(out i))
                        return i;
                    if (e.TryGetInt64(out n))
                        return n;
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}

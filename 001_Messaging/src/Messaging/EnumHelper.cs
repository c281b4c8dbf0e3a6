/*
 * Maps enum member names to their values while decoding. It keeps one name-to-value table per enum
 * type, built once by reflection and shared across threads. A name missing from the table is kept
 * as raw text on a dynamic message and answered with the enum's Messaging_Unknown member.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Messaging
{
    public static class EnumHelper
    {
        private static readonly ConcurrentDictionary<string , Dictionary<string, int> > _cached = new ConcurrentDictionary<string , Dictionary<string, int> >();

        /// <summary>
        /// Loops until the table for t is cached: the first pass builds and adds it, and the next
        /// looks the name up. val must be a string. A known name returns its value as a boxed int.
        /// An unknown one creates dynamicmessage when it is null, records the text there and
        /// returns the enum member itself.
        /// </summary>
        public static object SetFieldParse(string fieldname, Type t, object val, ref DynamicMessage dynamicmessage)
        {
            while (true)
            {
                string enumstring = (string)val;
                Dictionary<string, int> enumValues;
                String n = t.FullName;
                if (_cached.TryGetValue(n, out enumValues))
                {
                    int enumval;
                    if (enumValues.TryGetValue(enumstring, out enumval))
                        return enumval;
                    // the was with an unknown enum. if it was a dynamic message, add it to pending unknown val
                    if (dynamicmessage == null)
                        dynamicmessage = new DynamicMessage();
                    dynamicmessage.SetField(fieldname, val);
                    return Enum.Parse(t, "Messaging_Unknown", false);
                }
                // cache it
                enumValues = new Dictionary<string, int>();
                foreach (System.Reflection.FieldInfo fi in t.GetFields())
                {
                    if (fi.IsLiteral)
                    {
                        enumValues[fi.Name] = (int)fi.GetValue(null);
                    }
                }
                // If another thread already added a table for this type, TryAdd fails and the next
                // pass uses that one.
                _cached.TryAdd(n, enumValues);
            }
        }
    }
}

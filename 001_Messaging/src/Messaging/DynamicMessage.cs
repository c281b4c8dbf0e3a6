/*
 * Holds a message whose fields are not fixed by a class: each field name maps to a list of typed
 * values, so one name can carry several values in the order they were added. SetField and
 * MakeObjectField append to these lists, Serialize walks them and hands each value to the matching
 * IMessageWriter call, and Clone and Clear copy or drop them. The type name is only a settable
 * string, and the message always reports itself valid, with Validate doing no checks.
 */
using System;
using System.Collections.Generic;

namespace Messaging {
    /**
     * This class can be used to hold reflection style message data.
     * 
     **/
    public class DynamicMessage : IMessage, ICloneable {
        public DynamicMessage() {}
        private string _mtn;
        public string MessageTypeName { get {
                return _mtn;
            } set {
                _mtn = value;
            } }

        public bool IsValid {
            get {
                return true;
            }
        }

        /// <summary>
        /// Tagged value for one field entry: Type says which member holds the data, and the other
        /// members stay at their defaults. SetField and MakeObjectField always set Type together
        /// with exactly one matching member.
        /// </summary>
        private struct _Variant {
            public SchemaFieldType Type;
            public bool BooleanValue;
            public int IntegerValue;
            public double RealValue;
            public string StringValue;
            public Int64 Integer64Value;
            public byte[] BytesValue;
            public IMessage ObjectValue;
            public Guid GuidValue;
            public Sooid SooidValue;
        }

        /// <summary>
        /// Keyed by field name. A list exists for a name once SetField or MakeObjectField has been
        /// called with it, even if nothing was added to that list.
        /// </summary>
        private Dictionary<string, IList<_Variant>> _data = new Dictionary<string, IList<_Variant>>();
        public void Validate(string prefix) {
        }

        public void Serialize(IMessageWriter writer) {
            // Field order follows the dictionary's enumeration. Values under one name are written
            // in insertion order, one WriteField, WriteMessage or WriteObject call per value.
            foreach(KeyValuePair<string, IList<_Variant>> kvp in _data) {
                string fn = kvp.Key;
                foreach(_Variant v in kvp.Value) {
                    switch(v.Type) {
                        case SchemaFieldType.Boolean:
                            writer.WriteField(fn, v.BooleanValue);
                            break;
                        case SchemaFieldType.ByteStream:
                            writer.WriteField(fn, v.BytesValue);
                            break;
                        case SchemaFieldType.Guid:
                            writer.WriteField(fn, v.GuidValue);
                            break;
                        case SchemaFieldType.Sooid:
                            writer.WriteField(fn, v.SooidValue);
                            break;
                        case SchemaFieldType.Integer:
                            writer.WriteField(fn, v.IntegerValue);
                            break;
                        case SchemaFieldType.Integer64:
                            writer.WriteField(fn, v.Integer64Value);
                            break;
                        // Message entries come from SetField with an IMessage and go through
                        // WriteMessage. Object entries come only from MakeObjectField and go
                        // through WriteObject. Both kinds keep their data in ObjectValue.
                        case SchemaFieldType.Message:
                            writer.WriteMessage(fn, v.ObjectValue);
                            break;
                        case SchemaFieldType.Object:
                            writer.WriteObject(fn, v.ObjectValue);
                            break;
                        case SchemaFieldType.Real:
                            writer.WriteField(fn, v.RealValue);
                            break;
                        case SchemaFieldType.String:
                            writer.WriteField(fn, v.StringValue);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public void SetField(string name, object value) {
            IList<_Variant> l;
            // The list is created before the type test, so an unsupported value, null included,
            // leaves an empty entry for which Serialize writes nothing.
            if(!_data.TryGetValue(name, out l)) {
                _data[name] = l = new List<_Variant>();
            }
            // The tests run in this order, and the boxed type must match exactly. A boxed short or
            // float matches none of them and is dropped, a long goes to Integer64, and an int goes
            // to Integer.
            if(value is bool) {
                l.Add(new _Variant() {Type = SchemaFieldType.Boolean, BooleanValue = (bool)value});
            } else  if(value is int) {
                l.Add(new _Variant() {Type = SchemaFieldType.Integer, IntegerValue = (int)value });
            } else if(value is Int64) {
                l.Add(new _Variant() {Type = SchemaFieldType.Integer64, Integer64Value = (Int64)value });
            } else if(value is double) {
                l.Add(new _Variant() {Type = SchemaFieldType.Real, RealValue = (double)value });
            } else if(value is string) {
                l.Add(new _Variant() {Type = SchemaFieldType.String, StringValue = value as string });
            } else if(value is byte[]) {
                l.Add(new _Variant() {Type = SchemaFieldType.ByteStream, BytesValue = value as byte[] });
            } else if(value is Guid) {
                l.Add(new _Variant() {Type = SchemaFieldType.Guid, GuidValue = (Guid)value });
            } else if(value is Sooid) {
                l.Add(new _Variant() {Type = SchemaFieldType.Sooid, SooidValue = (Sooid)value });
            } else if(value is IMessage) {
                l.Add(new _Variant() {Type = SchemaFieldType.Message, ObjectValue = value as IMessage });
            }
        }

        /**
         * This will make an object field that is embedded and has no object version
         * 
         **/
        public IMessage MakeObjectField(string name) {
            IList<_Variant> l;
            if(!_data.TryGetValue(name, out l)) {
                _data[name] = l = new List<_Variant>();
            }
            // The nested message is returned so the caller can fill it after it has been added.
            // Later changes to it still appear on Serialize, because the list holds the same
            // reference.
            var ret = new DynamicMessage();
            l.Add(new _Variant() { Type = SchemaFieldType.Object, ObjectValue = ret });
            return ret;
        }

        /// <summary>
        /// Each name gets a new list, so adding to the copy leaves the source untouched. The
        /// _Variant copies still share byte arrays and nested message references with the source,
        /// so changing a nested message affects both.
        /// </summary>
        public object Clone() {
            DynamicMessage other = new DynamicMessage() { MessageTypeName = MessageTypeName };
            foreach(KeyValuePair<string, IList<_Variant>> val in _data) {
                List<_Variant> nl = new List<_Variant>();
                foreach(_Variant v in val.Value) {
                    nl.Add(v);
                }
                other._data[val.Key] = nl;
            }
            return other;
        }


        public void Clear() {
            _data.Clear();
        }
    }
}

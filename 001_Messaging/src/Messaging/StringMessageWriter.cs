/*
 * Renders a message as readable text by acting as the IMessageWriter the message serializes itself
 * into. The static helpers build a writer, let the message write its fields, then call Finish and
 * read the text. Verbose mode puts each field on its own line, indented by the shared depth
 * counter. Compact mode writes one line of name=value pairs in braces. Output is cut off at 1024
 * characters unless logging goes to the console.
 */
using System;
using Base;
using System.Text;

namespace Messaging
{
    public class StringMessageWriter : IMessageWriter
    {
        LimitedStringBuilder _sb;
        int depth;
        private bool _compact;

        /// <summary>
        /// Accepts appends until one would bring the text to _maxlen or beyond. That piece is
        /// dropped whole, "..." is added, and every later append is ignored. With a limit of 1024
        /// and 1000 characters held, a 30-character piece ends the text at 1003 characters.
        /// </summary>
        private class LimitedStringBuilder
        {
            private int _maxlen;
            private bool _done;

            /// <summary>
            /// Uses int.MaxValue, so in practice there is no limit.
            /// </summary>
            public LimitedStringBuilder()
                : this(int.MaxValue)
            {
            }

            private StringBuilder _sb = new StringBuilder();

            public LimitedStringBuilder(int maxlen)
            {
                _maxlen = maxlen;
            }
            public void Append(bool b)
            {
                if (_done)
                    return;
                // Numbers and booleans are formatted with the current culture and then take the
                // string path, so the same limit applies.
                Append(b.ToString());
            }

            public void Append(float f)
            {
                if (_done)
                    return;
                Append(f.ToString());
            }

            public void Append(double d)
            {
                if (_done)
                    return;
                Append(d.ToString());
            }

            public void Append(int i)
            {
                if (_done)
                    return;
                Append(i.ToString());
            }

            public void Append(string s)
            {
                if (_done)
                    return;
                if (_sb.Length + s.Length < _maxlen)
                {
                    _sb.Append(s);
                    return;
                }
                _done = true;
                _sb.Append("...");
            }

            public void Append(char c)
            {
                if (_done)
                    return;
                // Same limit rule as for strings, applied to a single character.
                if (_sb.Length + 1 < _maxlen)
                {
                    _sb.Append(c);
                    return;
                }
                _done = true;
                _sb.Append("...");
            }
            public override string ToString()
            {
                return _sb.ToString();
            }
        }

        public StringMessageWriter(string msgname)
            : this(msgname, false)
        {
        }

        /// <summary>
        /// Arrays get no marker; their elements show up as repeated fields.
        /// </summary>
        public void BeginArray(string name)
        {
        }

        public void EndArray(string name)
        {
        }

        /// <summary>
        /// Nothing to release; the text stays readable through ToString.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// depth ends at 1, so top-level fields indent one level below the type name. The header is
        /// "Type: " in verbose mode and "Type={" in compact mode. Compact mode also drops the
        /// 12-character namespace prefix checked below, while verbose mode keeps full names.
        /// </summary>
        public StringMessageWriter(string msgname, bool compact)
        {
            if (Log.IsLoggingToConsole)
            {
                _sb = new LimitedStringBuilder();
            }
            else
            {
                _sb = new LimitedStringBuilder(1 * 1024);
            }
            _compact = compact;
            // shorten up messagetypenames, if necessary
            if (msgname.StartsWith("Eldelin.Msg.") && _compact)
                msgname = msgname.Substring(12);
            _sb.Append(msgname);
            _WriteColon();
            if (_compact)
                _sb.Append('{');
            depth++;
        }

        public override string ToString()
        {
            return _sb.ToString();
        }
        public static string VerboseMessageToString(IMessage m)
        {
            StringMessageWriter smw = new StringMessageWriter(m.MessageTypeName);
            m.Serialize(smw);
            smw.Finish();
            return smw.ToString();
        }
        /// <summary>
        /// Closes the brace opened by the compact header. It is private, so only the static helpers
        /// call it, after Serialize.
        /// </summary>
        void Finish()
        {
            if (_compact)
                _sb.Append(" }");
        }

        /// <summary>
        /// Messages implementing ICustomLogMessage supply their own text; all others use the
        /// compact layout.
        /// </summary>
        public static string MessageToStringForLog(IMessage m)
        {
            ICustomLogMessage lm = m as ICustomLogMessage;
            if (lm != null)
            {
                return lm.ToStringForLog();
            }
            StringMessageWriter smw = new StringMessageWriter(m.MessageTypeName, true);
            m.Serialize(smw);
            smw.Finish();
            return smw.ToString();
        }

        public static string MessageToString(IMessage m)
        {
            return VerboseMessageToString(m);
        }

        public void WriteField(string name, int value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            _sb.Append(value);
        }

        /// <summary>
        /// Compact mode separates fields with a single space. Verbose mode starts a new line with
        /// three spaces per level plus one, so depth 1 gives four spaces and depth 2 gives seven.
        /// </summary>
        void Indent(int depth)
        {
            if (_compact)
            {
                _sb.Append(" ");
                return;
            }
            _sb.Append("\n");
            for (int i = 0; i < depth; i++)
                _sb.Append("   ");
            _sb.Append(" ");
        }

        /// <summary>
        /// A field named exactly "Password" is replaced by "&lt;hidden&gt;" first, and a null value
        /// prints as "&lt;null&gt;".
        /// </summary>
        public void WriteField(string name, string value)
        {
            if (name == "Password")
                value = "<hidden>";

            if (value == null)
                value = "<null>";
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            // Compact output stays on one line: the value is quoted, and each line break becomes a
            // backslash followed by n or r.
            if (_compact)
            {
                _sb.Append("'");
                _sb.Append(value.Replace("\n", "\\n").Replace("\r", "\\r"));
                _sb.Append("'");
            }
            else
            {
                // Verbose output puts each line of a multi-line value on its own line, one level
                // deeper than the field name.
                if (value.Contains("\n"))
                {
                    string[] lines = value.Split('\n');
                    foreach (string line in lines)
                    {
                        Indent(depth + 1);
                        _sb.Append(line);
                    }
                }
                else
                    _sb.Append(value);
            }
                
        }
        public void WriteField(string name, double value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            _sb.Append(value);
        }
        /// <summary>
        /// Only the byte count is shown, never the contents.
        /// </summary>
        public void WriteField(string name, byte[] value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            if (value == null)
                _sb.Append("<null bytearray>");
            else
            {
                    _sb.Append(value.Length);
                    _sb.Append(" bytes");
            }            
        }
        public void WriteField(string name, bool value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            _sb.Append(value);
        }
        public void WriteField(string name, Sooid value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            _sb.Append(value.ToStringSafe());
        }
        public void WriteField(string name, Guid value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            _sb.Append(value.ToString());
        }
        void _WriteColon()
        {
            if (_compact)
                _sb.Append('=');
            else
                _sb.Append(": ");
        }
        public void WriteField(string name, long value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            _sb.Append(value.ToString());
        }
        /// <summary>
        /// Writes name[Type] followed by the nested message's own fields one level deeper. In
        /// compact mode the type name is shortened the same way as in the header.
        /// </summary>
        public void WriteMessage(string name, IMessage value)
        {
            Indent(depth);
            _sb.Append(name);
            _sb.Append("[");
            if (value == null)
                _sb.Append("<null message--should not happen>");
            else if (_compact && value.MessageTypeName.StartsWith("Eldelin.Msg."))
                _sb.Append( value.MessageTypeName.Substring(12));
            else
                _sb.Append(value.MessageTypeName);
            _sb.Append(']');
            _WriteColon();
            if (_compact)
                _sb.Append("{");
            depth++;
            if (value == null)
                _sb.Append("<null message--should not happen>");
            else
                value.Serialize(this);
            depth--;
            if (_compact)
                _sb.Append(" }");
        }
        /// <summary>
        /// In compact mode a value implementing IPrettyPrintMessage is shown as its pretty string
        /// in parentheses instead of its fields; verbose mode always lists the fields. A null value
        /// writes a placeholder where the fields would go.
        /// </summary>
        public void WriteObject(string name, IMessage value)
        {
            Indent(depth);
            _sb.Append(name);
            _WriteColon();
            if (_compact && value is IPrettyPrintMessage)
            {
                _sb.Append('(');
                _sb.Append((value as IPrettyPrintMessage).ToPrettyString());
                _sb.Append(')');
                return;                
            }
                
            if (_compact)
                _sb.Append("{");
            depth++;
            if (value == null)
                _sb.Append("<null message>");
            else
                value.Serialize(this);
            depth--;
            if (_compact)
                _sb.Append(" }");
        }
    }

}

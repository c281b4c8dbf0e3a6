/*
 * Writes messages as XML in the layout XmlMessageDecoder reads, one element per field with a type
 * attribute. The constructors open the messages root with single-quoted attributes. BeginMessage,
 * the message's own Serialize calls and EndMessage then produce each message element, and Close
 * ends the root and the underlying writer. Nested objects and messages recurse through Serialize
 * on this same writer.
 */
using System;
using Base;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Messaging
{
    public class XmlMessageWriter : IMessageWriter
    {
        XmlTextWriter _xw;

        /// <summary>
        /// Leaves out nonfinal for final messages and requestid when it is 0; the decoder reads
        /// both back as final and 0.
        /// </summary>
        internal void BeginMessage(string typename, bool isFinal, int requestId)
        {
            _xw.WriteStartElement("message"); 
            _xw.WriteAttributeString("type", typename);
            if (!isFinal)
                _xw.WriteAttributeString("nonfinal", "true");
            if (requestId != 0)
                _xw.WriteAttributeString("requestid", requestId.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <summary>
        /// Arrays have no wrapper element; their items appear as repeated field elements.
        /// </summary>
        public void BeginArray(string name)
        {
        }

        public void EndArray(string name)
        {
        }

        public void Close()
        {
            _xw.WriteEndElement();
            _xw.Close();
        }
        /// <summary>
        /// Flushes so that each finished message reaches the stream at once rather than waiting for
        /// Close.
        /// </summary>
        internal void EndMessage()
        {
            _xw.WriteEndElement(); // for the message containing element
            _xw.Flush();
        }
        /// <summary>
        /// The Stream constructor fixes UTF-8; the others take the given encoding or the
        /// TextWriter's.
        /// </summary>
        public XmlMessageWriter(Stream s)
        {
            _xw = new XmlTextWriter(s, Encoding.UTF8);
            _xw.QuoteChar = '\'';
            _xw.WriteStartElement("messages");
        }
        public XmlMessageWriter(Stream s, Encoding e)
        {
            _xw = new XmlTextWriter(s, e);
            _xw.QuoteChar = '\'';
            _xw.WriteStartElement("messages");
        }
        public XmlMessageWriter(TextWriter w)
        {
            _xw = new XmlTextWriter(w);
            _xw.QuoteChar = '\'';
            _xw.WriteStartElement("messages");
        }
        /// <summary>
        /// Numbers are written with invariant formatting, so the decoder's invariant parse reads
        /// them back under any culture.
        /// </summary>
        public void WriteField(string name, int value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("integer", value.ToString(NumberFormatInfo.InvariantInfo));
            _xw.WriteEndElement();
        }
        /// <summary>
        /// Keeps ASCII letters, digits and white space and writes every other character as a decimal
        /// character reference, a surrogate pair as one reference to its code point. For example
        /// "a&lt;b" becomes "a&amp;#60;b". This output is written raw, so nothing gets escaped a
        /// second time.
        /// </summary>
        static string fix(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Punctuation is referenced by number too: "a.b" becomes "a&#46;b" and "é" becomes
                // "&#233;".
                if ((c >= 'a' && c <= 'z') ||
                    (c >= 'A' && c <= 'Z') ||
                    Char.IsWhiteSpace(c) ||
                    (c >= '0' && c <= '9'))
                    sb.Append(c);
                else
                {
                    sb.Append("&#");
                    // The index moves past the low half so a pair is written once; a lone
                    // surrogate is written as the number of its own code unit.
                    if (Char.IsSurrogatePair(s, i))
                        sb.Append(Char.ConvertToUtf32(s[i], s[++i]));
                    else
                        sb.Append((int)c);
                    sb.Append(";");
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// The element gets no type attribute, which is how the decoder recognizes a string.
        /// </summary>
        static void _WriteElementString(XmlWriter xw, string name, string val)
        {
            xw.WriteStartElement(name);
            xw.WriteRaw(fix(val));
            xw.WriteEndElement();
        }
        public void WriteField(string name, string value)
        {
            _WriteElementString(_xw, name, value);
        }
        public void WriteField(string name, double value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("real", value.ToString(NumberFormatInfo.InvariantInfo));
            _xw.WriteEndElement();
        }
        public void WriteField(string name, byte[] value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("binary", "true");
            // The content is base64 text. An empty array leaves the element without text, which
            // the decoder reads back as an empty array.
            _xw.WriteString(Convert.ToBase64String(value));
            _xw.WriteEndElement();
        }
        public void WriteField(string name, bool value)
        {
            _xw.WriteStartElement(name);
            // bool.ToString gives True or False, which the decoder's bool.Parse accepts.
            _xw.WriteAttributeString("boolean", value.ToString());
            _xw.WriteEndElement();
        }
        public void WriteField(string name, Sooid value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("sooid", value.ToString());
            _xw.WriteEndElement();
        }
        public void WriteField(string name, Guid value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("guid", value.ToString());
            _xw.WriteEndElement();
        }

        public void WriteField(string name, long value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("integer64", value.ToString(NumberFormatInfo.InvariantInfo));
            _xw.WriteEndElement();
        }
        public void WriteObject(string name, IMessage value)
        {
            _xw.WriteStartElement(name);
            // The object attribute makes the decoder fill a field instance obtained from
            // MakeObjectField. The messagetype attribute below makes it create the message by type
            // name and set it as the field.
            _xw.WriteAttributeString("object", "true");
            value.Serialize(this);
            _xw.WriteEndElement();
        }
        public void WriteMessage(string name, IMessage value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("messagetype", value.MessageTypeName);
            value.Serialize(this);
            _xw.WriteEndElement();
        }

    }
}

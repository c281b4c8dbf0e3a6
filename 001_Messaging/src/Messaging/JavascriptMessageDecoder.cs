/*
 * Decodes requests from a compact text stream in which every value is a one-letter type tag
 * followed by its data. Integers end at a colon, and strings are a length, a colon and that many
 * characters. DecodeRequest reads the request id and hands off to _ReadMessage, which creates the
 * message by type name and lets _ReadObject and _ReadArray fill its fields recursively. _depth is
 * shared across that recursion and reset at the start of each request. Only requests can be
 * decoded; the response and plain-message entry points throw.
 */
using System;
using Base;
using System.IO;
using System.Text;
using System.Globalization;

namespace Messaging
{
    public class JavascriptMessageDecoder : IMessageDecoder
    {
        /// <summary>
        /// Limit on nested objects per request, counted in _depth by _ReadObject.
        /// </summary>
        const int MaxDepth = 64;
        TextReader _r;
        int _depth;

        public JavascriptMessageDecoder(Stream s)
            : this(new StreamReader(s))
        {
        }
        public JavascriptMessageDecoder(Stream s, Encoding e)
            : this(new StreamReader(s, e))
        {
        }
        public JavascriptMessageDecoder(TextReader r)
        {
            _r = r;
        }
        public IMessage DecodeResponse(out int requestId, out bool isFinal)
        {
            throw new NotSupportedException();
        }
        public IMessage DecodeMessage()
        {
            throw new NotSupportedException();
        }
        // we will mimick the xml format and read sequences of letter:length:data
        public IMessage DecodeRequest(out int requestid)
        {
            // Running out of input before a request starts is the normal end and returns null with
            // request id -1 rather than throwing.
            if (_r.Peek() < 0)
            {
                requestid = -1;
                return null;
            }
            // For input starting "12:m4:Ping" the id is 12, followed by the tag 'm' and the type
            // name "Ping".
            requestid = _ReadIntegerToColon();
            // Reset here because a request that failed midway leaves _depth raised: _ReadObject
            // only lowers it when it reads a closing 'e'.
            _depth = 0;
            return _ReadMessage();
        }
        /// <summary>
        /// Expects the tag 'm' and a length-prefixed type name; MessageTypeManager supplies the
        /// instance that _ReadObject then fills.
        /// </summary>
        IMessage _ReadMessage()
        {
            if (_ReadChar() != 'm')
                throw new FormatException("expected 'm'");
            IMessage m = MessageTypeManager.GetInstance(_ReadPrefixedString());
            _ReadObject(m);
            return m;
        }
        /// <summary>
        /// Each field is a length-prefixed name, then a one-letter type, then the value. A bare 'e'
        /// where a name would start closes the object, and nested objects recurse up to MaxDepth
        /// levels.
        /// </summary>
        void _ReadObject(IMessage instance)
        {
            if (++_depth > MaxDepth)
                throw new FormatException("nesting too deep");
            while (true)
            {
                // Peeked rather than read, because a field name must stay unconsumed for
                // _ReadPrefixedString. Names start with the digits of their length, so an 'e' here
                // can only be the end marker.
                if (_PeekChar() == 'e')
                {
                    _ReadChar();
                    _depth--;
                    return;
                }
                string fieldname = _ReadPrefixedString();
                char type = _ReadChar();
                switch (type)
                {
                    case 'a':
                        _ReadArray(instance, fieldname);
                        break;
                    case 'o':
                        // MakeObjectField supplies the nested instance, so the object's fields go
                        // straight into it and no SetField call follows.
                        _ReadObject(instance.MakeObjectField(fieldname));
                        break;
                    case 'g':
                        instance.SetField(fieldname, new Guid(_ReadPrefixedString()));
                        break;
                    case 'S':
                        instance.SetField(fieldname, Sooid.Decode(_ReadPrefixedString()));
                        break;
                    case 'i':
                        instance.SetField(fieldname, _ReadIntegerToColon());
                        break;
		    case '6':
			instance.SetField(fieldname, _ReadInteger64ToColon());
			break;
                    case 'r':
                        instance.SetField(fieldname, _ReadRealToColon());
                        break;
                    case 's':
                        instance.SetField(fieldname, _ReadPrefixedString());
                        break;
                    case 'b':
                        // Takes one more character: 't' means true and any other character means
                        // false.
                        instance.SetField(fieldname, _ReadChar() == 't');
                        break;
                    case 'B':
                        instance.SetField(fieldname, Convert.FromBase64String(_ReadPrefixedString()));
                        break;
                    case 'm':
                    {
                        // An embedded message names its own type, is filled completely and only
                        // then attached as the field value.
                        IMessage m = MessageTypeManager.GetInstance(_ReadPrefixedString());
                        _ReadObject(m);
                        instance.SetField(fieldname, m);
                        break;
                    }
                    default:
                        throw new FormatException("unknown cmd");
                }
            }
        }
        /// <summary>
        /// Array items carry only a type tag, no name, and each one is passed to instance under the
        /// same fieldname until 'e' ends the array. Nested objects and messages go through
        /// _ReadObject and count toward MaxDepth. There is no case for an array inside an array, so
        /// 'a' here fails as an unknown tag.
        /// </summary>
        void _ReadArray(IMessage instance, string fieldname)
        {
            while (true)
            {
                char type = _ReadChar();
                switch (type)
                {
                    case 'e':
                        return;
                    case 'o':
                        _ReadObject(instance.MakeObjectField(fieldname));
                        break;
                    case 'g':
                        instance.SetField(fieldname, new Guid(_ReadPrefixedString()));
                        break;
                    case 'S':
                        instance.SetField(fieldname, Sooid.Decode(_ReadPrefixedString()));
                        break;
                    case 'i':
                        instance.SetField(fieldname, _ReadIntegerToColon());
                        break;
		    case '6':
			instance.SetField(fieldname, _ReadInteger64ToColon());
			break;
                    case 'r':
                        instance.SetField(fieldname, _ReadRealToColon());
                        break;
                    case 's':
                        instance.SetField(fieldname, _ReadPrefixedString());
                        break;
                    case 'b':
                        instance.SetField(fieldname, _ReadChar() == 't');
                        break;
                    case 'B':
                        instance.SetField(fieldname, Convert.FromBase64String(_ReadPrefixedString()));
                        break;
                    case 'm':
                    {
                        IMessage m = MessageTypeManager.GetInstance(_ReadPrefixedString());
                        _ReadObject(m);
                        instance.SetField(fieldname, m);
                        break;
                    }
                    default:
                        throw new FormatException("unknown cmd");
                }
            }
        }
        /// <summary>
        /// Reads the length up to the colon, then exactly that many characters. For "5:hello" the
        /// result is "hello". For "0:" the buffer is empty, the loop never runs and the result is
        /// empty.
        /// </summary>
        string _ReadPrefixedString()
        {
            int len = _ReadIntegerToColon();
            if (len < 0)
                throw new FormatException("negative length in readprefixedstring");
            // grow with the data actually received rather than the announced length
            char[] buf = new char[Math.Min(len, 4096)];
            StringBuilder sb = new StringBuilder(buf.Length);
            // With a length of 10000 the buffer holds 4096 characters, and the passes read at most
            // 4096, 4096 and 1808.
            while (sb.Length < len)
            {
                int n = _r.Read(buf, 0, Math.Min(buf.Length, len - sb.Length));
                // Input that ends before the announced length is reached is a format error, not a
                // short string.
                if (n <= 0)
                    throw new FormatException("early eof in readprefixedstring");
                sb.Append(buf, 0, n);
            }
            return sb.ToString();
        }
        char _PeekChar()
        {
            int c = _r.Peek();
            if (c < 0)
            {
                throw new FormatException("early eof in peekchar");
            }
            return (char)c;
        }
        char _ReadChar()            
        {
            int c = _r.Read();
            if (c < 0)
            {
                throw new FormatException("early eof in readchar");
            }
            return (char)c;
        }
        /// <summary>
        /// Collects characters up to the next colon, which is consumed but not returned; end of
        /// input before a colon throws.
        /// </summary>
        string _ReadToColon()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                char c = _ReadChar();
                if (c == ':')
                    break;
                sb.Append(c);
            }
            return sb.ToString();
        }
        long _ReadInteger64ToColon()
        {
            return long.Parse(_ReadToColon(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The styles accept a sign before or after the digits, surrounding white space and
        /// thousands separators. So " 1,000:" reads as 1000, "5-:" as -5 and "7.0:" as 7.
        /// </summary>
        int _ReadIntegerToColon()
        {
            return int.Parse(_ReadToColon(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Uses the same styles as the integer readers and does not allow an exponent, so "2.5:"
        /// reads as 2.5 while "1e3:" is rejected.
        /// </summary>
        double _ReadRealToColon()
        {
            return double.Parse(_ReadToColon(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
        }

    }
}

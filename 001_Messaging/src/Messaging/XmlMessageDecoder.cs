/*
 * Reads messages from an XML stream whose root element is messages and whose children are message
 * elements. Each message element carries a type and optional requestid and nonfinal attributes.
 * Each field is a child element named after the field; an attribute gives its type, and the
 * element's text holds strings and base64 data. The constructors position the reader on the root,
 * and each decode call then reads one message and leaves the reader after it, so calls follow one
 * another on the same stream. Fields the target message does not know are skipped, while malformed
 * values throw.
 */
using System;
using Base;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Messaging
{
    public class XmlMessageDecoder : IMessageDecoder
    {
        /// <summary>
        /// Largest element depth accepted, counted from the root element at depth 0.
        /// </summary>
        const int MaxDepth = 64;
        private XmlTextReader _r;

        public XmlMessageDecoder(Stream s)
        {
            _r = new XmlTextReader(s);
            _Init();
        }
        public XmlMessageDecoder(Stream s, Encoding e)
        {
            _r = new XmlTextReader(new StreamReader(s, e));
            _Init();
        }
        public XmlMessageDecoder(TextReader r)
        {
            _r = new XmlTextReader(r);
            _Init();
        }
        private void _Init()
        {
            // A null resolver keeps external entities and DTDs from being fetched while reading, and
            // a document with a DTD is rejected.
            _r.XmlResolver = null;
            _r.DtdProcessing = DtdProcessing.Prohibit;
            // Reads the first node, which must be named messages; no message is read yet.
            if (!_r.Read())
            {
                throw new MessageFormatException();
            } 
            if (_r.Name != "messages")
            {
                throw new MessageFormatException();
            }
        }
        private IMessage DecodeCommon(out int requestId, out bool isFinal)
        {
            // Any node that is not an element is passed over, including the root's end tag.
            // Reaching the end of input after the last message therefore returns null instead of
            // throwing.
            isFinal = false;
            requestId = 0;
            // initial whitespace or newlines?  that's ok, let's skip such things
            bool cont;
            do
            {
                cont = _r.Read();
            }
            while (cont && _r.NodeType != XmlNodeType.Element);
            if (!cont)
                return null;
            if (_r.NodeType != XmlNodeType.Element)
                throw new MessageFormatException();


            if (_r.Name != "message")
            {
                Log.WriteWarning("_r.Name != Message. Instead is: " + _r.Name);
                throw new MessageFormatException();
            }
            // Only nonfinal="true" marks a response as non-final; a missing or any other value
            // counts as final. A missing requestid gives 0. Both match the writer, which leaves
            // those attributes out in those cases.
            isFinal = _r.GetAttribute("nonfinal") != "true";
            string ridstr = _r.GetAttribute("requestid");
            requestId = ridstr == null ? 0 : int.Parse(ridstr, NumberFormatInfo.InvariantInfo);
            // An unknown type is logged and skipped and also yields null, so a caller sees the
            // same result as at end of input.
            IMessage msg = MessageTypeManager.GetInstance(_r.GetAttribute("type"));
            if (msg == null)
            {
                // the server sent us something we don't know about. skip to the end of the message.  
                Log.WriteError(String.Format("Invalid Type while decoding message: {0}", _r.GetAttribute("type")));
                SkipElement();
                return null;
            }
            DecodeIntoMessage(msg);
            return msg;
        }
        /// <summary>
        /// Moves to the end tag of the current element, found by both name and depth.
        /// </summary>
        void SkipElement()
        {
            // Depth is part of the match so that a nested element with the same name does not end
            // the skip early. An empty element has no end tag, and the reader stays on it.
            string tagname = _r.Name;
            int depth = _r.Depth;
            if (!_r.IsEmptyElement)
            {
                while (_r.Read())
                {
                    if (_r.NodeType == XmlNodeType.EndElement && _r.Name == tagname && _r.Depth == depth)
                        break;
                }
            }
        }
        /// <summary>
        /// Fills m from the children of the current element. It stops at the end tag whose name and
        /// depth match the element it started on, and rejects elements nested deeper than MaxDepth.
        /// The type attributes are checked in a fixed order, and an element with none of them is a
        /// string.
        /// </summary>
        void DecodeIntoMessage(IMessage m)
        {
            string curtagname = _r.Name;
            int curdepth = _r.Depth;
            // Checked on the element whose fields are about to be read: the message is at depth 1,
            // a nested object field at 2, and so on.
            if (curdepth > MaxDepth)
                throw new MessageFormatException();
            // An empty element has no children and no separate end tag, so nothing is read and the
            // reader stays on it for the caller.
            if (_r.IsEmptyElement)
                return;
            // The loop stops only at this element's own end tag, matched by name and depth. End
            // tags of children, and of nested elements with the same name, are passed over.
            while (_r.Read())
            {
                if (_r.NodeType == XmlNodeType.Element)
                {
                    // okay, look at the element and figure out what it is, 'integer' attr?, 'real'?, 'object'?, etc.
                    string val;
                    // For example, an element carrying both an integer and a real attribute is
                    // read as an int.
                    if ((val = _r.GetAttribute("object")) != null)
                    {
                        // it's a field of type object message
                        IMessage msg = null;
                        try
                        {
                            msg = m.MakeObjectField(_r.Name);
                        }
                        catch (UnknownFieldException)
                        {
                            // Only an unknown field is skipped; other exceptions from
                            // MakeObjectField propagate.
                            SkipElement();
                        }
                        if (msg != null)
                            DecodeIntoMessage(msg);
                        // continue skips the end-tag check, which cannot match here because the
                        // reader sits at the child's depth.
                        continue;
                    }
                    else if ((val = _r.GetAttribute("messagetype")) != null)
                    {
                        // it's actually a message. Not handled well in observableproperty? ack.
                        IMessage innerm = MessageTypeManager.GetInstance(val);
                        if (innerm == null)
                        {
                            // the server sent us something we don't know about. skip to the end of the message.  
                            Log.WriteError(String.Format("Invalid Type while decoding message: {0}", val));
                            SkipElement();
                        }
                        else
                        {
                            // The name is saved first because DecodeIntoMessage moves the reader
                            // off this element.
                            string fieldname = _r.Name;
                            DecodeIntoMessage(innerm);
                            try
                            {
                                // The inner message is fully decoded before the field is set; if
                                // the field is unknown, the decoded message is dropped.
                                m.SetField(fieldname, innerm);
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        continue;
                    }
                    else if ((val = _r.GetAttribute("integer")) != null)
                    {
                        // it's of type int
                        try
                        {
                            // Only UnknownFieldException is swallowed; a value that fails to parse
                            // throws out of the decoder.
                            m.SetField(_r.Name, int.Parse(val, NumberFormatInfo.InvariantInfo));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else if ((val = _r.GetAttribute("real")) != null)
                    {
                        // it's of type real
                        try
                        {
                            m.SetField(_r.Name, double.Parse(val, NumberFormatInfo.InvariantInfo));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else if ((val = _r.GetAttribute("binary")) != null)
                    {
                        // it's of type binary
                        string tagname = _r.Name;
                        // tagname was saved above because Read in the next branches moves the
                        // reader to the text node.
                        if (_r.IsEmptyElement)
                        {
                            try
                            {
                                m.SetField(_r.Name, new byte[] {});
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        else if (_r.Read() && _r.NodeType == XmlNodeType.Text)
                        {
                            // Read consumed the text node. The child's end tag comes on the next
                            // pass of the loop, and its depth keeps it from matching this element.
                            try
                            {
                                m.SetField(tagname, Convert.FromBase64String(_r.Value));
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        else
                        {
                            // Content that is not text, such as an immediate end tag, gives an
                            // empty array.
                            try
                            {
                                m.SetField(tagname, new byte[] {});
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        continue;
                    }
                    else if ((val = _r.GetAttribute("integer64")) != null)
                    {
                        try
                        {
                            m.SetField(_r.Name, long.Parse(val, NumberFormatInfo.InvariantInfo));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else if ((val = _r.GetAttribute("guid")) != null)
                    {
                        try
                        {
                            m.SetField(_r.Name, new Guid(val));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else if ((val = _r.GetAttribute("sooid")) != null)
                    {
                        try
                        {
                            m.SetField(_r.Name, Sooid.Parse(val));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else if ((val = _r.GetAttribute("boolean")) != null)
                    {
                        try
                        {
                            // bool.Parse accepts True and False in any letter case, which covers
                            // the writer's output.
                            m.SetField(_r.Name, bool.Parse(val));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else
                    {
                        // it's a string
                        string tagname = _r.Name;
                        if (_r.IsEmptyElement)
                        {
                            try
                            {
                                m.SetField(_r.Name, "");
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        else if (_r.Read() && (_r.NodeType == XmlNodeType.Text || _r.NodeType == XmlNodeType.Whitespace || _r.NodeType == XmlNodeType.SignificantWhitespace))
                        {
                            try
                            {
                                m.SetField(tagname, _r.Value);
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        else
                        {
                            // An immediate end tag, such as <name></name>, gives an empty string.
                            try
                            {
                                m.SetField(tagname, "");
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                    }
                }
                // think this is pretty ugly
                if (_r.NodeType == XmlNodeType.EndElement && _r.Name == curtagname && _r.Depth == curdepth)
                    break;
            }
            // Running out of input before the end tag leaves the reader on no node, and the
            // message is rejected.
            if (_r.NodeType != XmlNodeType.EndElement)
            {
                throw new MessageFormatException();
            }
        }
        /// <summary>
        /// All three entry points share DecodeCommon and discard the values their signature does
        /// not expose.
        /// </summary>
        public IMessage DecodeResponse(out int requestId, out bool isFinal)
        {
            return DecodeCommon(out requestId, out isFinal);
        }
        public IMessage DecodeRequest(out int requestId)
        {
            bool isFinal;
            return DecodeCommon(out requestId, out isFinal);
        }
        public IMessage DecodeMessage()
        {
            bool isFinal;
            int requestId;
            return DecodeCommon(out requestId, out isFinal);
        }

    }

}

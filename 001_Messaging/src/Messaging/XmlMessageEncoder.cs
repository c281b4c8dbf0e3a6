/*
 * Writes messages as XML through one XmlMessageWriter, which opens the root element when it is
 * built. Each encode call writes and flushes one complete message element. Close ends the root, so
 * it comes after the last message.
 */
using Base;
using System.IO;
using System.Text;

namespace Messaging
{
    public class XmlMessageEncoder : IMessageEncoder
    {
        XmlMessageWriter _w;

        public XmlMessageEncoder(Stream s)
        {
            _w = new XmlMessageWriter(s);
        }
        public XmlMessageEncoder(Stream s, Encoding e)
        {
            _w = new XmlMessageWriter(s, e);
        }
        public XmlMessageEncoder(TextWriter w)
        {
            _w = new XmlMessageWriter(w);
        }
        public void EncodeResponse(IMessage m, bool isFinal, int requestId)
        {
            _w.BeginMessage(m.MessageTypeName, isFinal, requestId);
            m.Serialize(_w);
            _w.EndMessage();
        }
        public void EncodeRequest(IMessage m, int requestId)
        {
            // Requests are always written as final.
            _w.BeginMessage(m.MessageTypeName, true, requestId);
            m.Serialize(_w);
            _w.EndMessage();
        }
        public void EncodeMessage(IMessage m)
        {
            // Plain messages are final with request id 0, so neither the nonfinal nor the
            // requestid attribute appears.
            _w.BeginMessage(m.MessageTypeName, true, 0);
            m.Serialize(_w);
            _w.EndMessage();
        }
        public void Close()
        {
            _w.Close();
        }


    }
}

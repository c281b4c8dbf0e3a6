/*
 * Converts a single message to and from an XML string, using the same root-and-message layout as
 * streamed traffic.
 */
using Base;
using System.IO;
using System.Xml.Schema;

namespace Messaging
{
    public static class XmlMessageHelper
    {
        public static IMessage DecodeTextMessage(string s)
        {
            XmlMessageDecoder d = new XmlMessageDecoder(new StringReader(s));
            // Returns only the first message, or null if the text holds none.
            return d.DecodeMessage();
        }
        public static string EncodeTextMessage(IMessage m)
        {
            StringWriter sw = new StringWriter();
            XmlMessageEncoder xe = new XmlMessageEncoder(sw);
            xe.EncodeMessage(m);
            // Closing ends the root element before the text is read out.
            xe.Close();
            return sw.ToString();

        }
    }
}

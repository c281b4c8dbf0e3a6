/*
 * Tests the message codecs. Covered are XML round trips of every field type, culture-independent
 * numbers, same-named nested elements, request ids and final flags, skipping of unknown object
 * fields, and the compact text read by JavascriptMessageDecoder along with its rejection of bad
 * input. Most checks decode and re-encode, then compare the XML or the log string, so a change in
 * either writer fails here.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace Messaging.Tests
{
    public class CodecTests
    {
        /// <summary>
        /// A fixed GUID used as a field value and inside the expected compact text and XML.
        /// </summary>
        const string G = "0f8fad5b-d9cb-469f-a165-70867728950e";

        [Fact]
        public void XmlRoundTripKeepsEveryFieldType()
        {
            var m = new DynamicMessage { MessageTypeName = "T" };
            m.SetField("i", -5);
            m.SetField("l", 1L << 40);
            m.SetField("d", 2.25);
            // Holds markup characters, a non-ASCII letter and a character above U+FFFF. The assert
            // shows both are written as numeric references, the latter as one reference to its
            // code point rather than two surrogates.
            m.SetField("s", "<&'\" é\U0001F600");
            // A lone space and an empty byte array check that whitespace-only and empty values
            // survive.
            m.SetField("w", " ");
            m.SetField("b", new byte[] { 0, 255 });
            m.SetField("e", new byte[0]);
            m.SetField("t", true);
            m.SetField("g", new Guid(G));
            m.SetField("o", Sooid.Parse("x/1"));
            m.MakeObjectField("obj").SetField("x", "y");
            var inner = new DynamicMessage { MessageTypeName = "U" };
            inner.SetField("n", 1);
            m.SetField("msg", inner);
            // Setting the same name twice keeps both values, written in order as sibling elements.
            m.SetField("r", 1);
            m.SetField("r", 2);
            string xml = XmlMessageHelper.EncodeTextMessage(m);
            Assert.Contains(" &#233;&#128512;</s>", xml);
            Assert.Contains("<msg messagetype='U'><n integer='1' /></msg><r integer='1' /><r integer='2' />", xml);
            // Encoding the decoded message must reproduce the same text, which only holds if every
            // field keeps its type.
            Assert.Equal(xml, XmlMessageHelper.EncodeTextMessage(XmlMessageHelper.DecodeTextMessage(xml)));
        }

        [Fact]
        public void XmlNumbersWrittenUnderSwedishCultureReadBackInvariant()
        {
            var m = new DynamicMessage { MessageTypeName = "T" };
            m.SetField("i", -5);
            m.SetField("l", -1L << 40);
            m.SetField("d", -1.5);
            CultureInfo old = CultureInfo.CurrentCulture;
            string xml;
            try
            {
                // sv-SE uses a comma as its decimal separator. Decoding under the invariant
                // culture therefore proves the encoder wrote culture-independent numbers.
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
                xml = XmlMessageHelper.EncodeTextMessage(m);
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.Equal("T={ i=-5 l=-1099511627776 d=-1.5 }", StringMessageWriter.MessageToStringForLog(XmlMessageHelper.DecodeTextMessage(xml)));
            }
            finally
            {
                CultureInfo.CurrentCulture = old;
            }
        }

        [Fact]
        public void XmlEndsAContainerOnlyAtItsOwnDepth()
        {
            // A child named message, and an object field holding a child of its own name, must not
            // close the outer container early. The field that follows still belongs to its parent.
            IMessage m = XmlMessageHelper.DecodeTextMessage("<messages><message type='T'><message>boom</message><code integer='7' /></message></messages>");
            Assert.Equal("T={ message='boom' code=7 }", StringMessageWriter.MessageToStringForLog(m));
            m = XmlMessageHelper.DecodeTextMessage("<messages><message type='T'><o object='true'><o>x</o><p integer='1' /></o></message></messages>");
            Assert.Equal("T={ o={ o='x' p=1 } }", StringMessageWriter.MessageToStringForLog(m));
        }

        [Fact]
        public void XmlResponsesKeepRequestIdAndFinalFlag()
        {
            var sw = new StringWriter();
            var enc = new XmlMessageEncoder(sw);
            var m = new DynamicMessage { MessageTypeName = "T" };
            // Responses carry their request id and final flag, and a plain request read back as a
            // response gives its id with final set to true.
            enc.EncodeResponse(m, false, 7);
            enc.EncodeResponse(m, true, 8);
            enc.EncodeRequest(m, 9);
            enc.Close();
            var dec = new XmlMessageDecoder(new StringReader(sw.ToString()));
            int id;
            bool fin;
            foreach (var (rid, final) in new[] { (7, false), (8, true), (9, true) })
            {
                Assert.Equal("T", dec.DecodeResponse(out id, out fin).MessageTypeName);
                Assert.Equal((rid, final), (id, fin));
            }
            // At end of input DecodeResponse returns null.
            Assert.Null(dec.DecodeResponse(out id, out fin));
        }

        [Fact]
        public void XmlSkipsUnknownObjectFieldAndReadsTheNextField()
        {
            // Probe records each SetField and throws from MakeObjectField. The decoder must
            // therefore skip the whole u object, including a nested u, and still deliver y.
            var p = (Probe)XmlMessageHelper.DecodeTextMessage("<messages><message type='Messaging.Tests.Probe'>" +
                "<u object='true'><x integer='1' /><u object='true'><z>q</z></u></u><y integer='2' /></message></messages>");
            Assert.Equal(new[] { "y=2" }, p.Got);
        }

        [Fact]
        public void CompactTextReadsEveryTypeLetterArraysAndNesting()
        {
            // The input holds request id 12 and one message of type T with fields of each kind, a
            // nested object and message, and an array whose items keep their own types. The XML
            // below is the expected result.
            var dec = new JavascriptMessageDecoder(new StringReader("12:m1:T1:ii-5:1:l6-9:1:rr1.5:1:ss3:a:b1:bbt1:cbf" +
                "1:yB4:AP8=1:gg36:" + G + "1:SS5:a%2Fb1:oo1:xi1:e1:nm1:U1:yi2:e" +
                "1:aai1:6-2:r0.5:s1:xbfB0:g36:" + G + "S1:zo1:xi3:em1:Uee" + "e"));
            int id;
            IMessage m = dec.DecodeRequest(out id);
            Assert.Equal(12, id);
            Assert.Equal("<messages><message type='T'><i integer='-5' /><l integer64='-9' /><r real='" + 1.5 + "' />" +
                "<s>a&#58;b</s><b boolean='True' /><c boolean='False' /><y binary='true'>AP8=</y><g guid='" + G + "' />" +
                "<S sooid='a/b' /><o object='true'><x integer='1' /></o><n messagetype='U'><y integer='2' /></n>" +
                "<a integer='1' /><a integer64='-2' /><a real='" + 0.5 + "' /><a>x</a><a boolean='False' /><a binary='true' />" +
                "<a guid='" + G + "' /><a sooid='z' /><a object='true'><x integer='3' /></a><a messagetype='U' /></message></messages>",
                XmlMessageHelper.EncodeTextMessage(m));
            // Past the last message DecodeRequest returns null and sets the id to -1.
            Assert.Null(dec.DecodeRequest(out id));
            Assert.Equal(-1, id);
        }

        /// <summary>
        /// Each input is cut short or holds an unexpected token, and all must raise FormatException
        /// rather than return a partial message.
        /// </summary>
        [Theory]
        [InlineData("1:x")]
        [InlineData("1:m1:T1:xz")]
        [InlineData("1:m1:T1:aze")]
        [InlineData("1:m1:T1:xs5:ab")]
        [InlineData("1:m1:T1:xi1:")]
        [InlineData("1:m1:T-1:x")]
        public void CompactTextRejectsBadInput(string s)
        {
            int id;
            Assert.Throws<FormatException>(() => new JavascriptMessageDecoder(new StringReader(s)).DecodeRequest(out id));
        }
    }
}

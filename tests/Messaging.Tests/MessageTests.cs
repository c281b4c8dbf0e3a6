/*
 * Tests message type lookup, enum parsing of unknown names, the verbose and compact log writers,
 * and restarting the write helper. Probe is a minimal IMessage that records each SetField call and
 * returns fixed text for logging and pretty printing. This lets tests here and in the codec tests
 * see what a writer or decoder did with it.
 */
using System.Collections.Generic;
using Xunit;

namespace Messaging.Tests
{
    public class Probe : IMessage, ICustomLogMessage, IPrettyPrintMessage
    {
        /// <summary>
        /// Each SetField call appends name=value here, in call order.
        /// </summary>
        public List<string> Got = new List<string>();
        public string MessageTypeName { get { return "Messaging.Tests.Probe"; } }
        public void Serialize(IMessageWriter w) { w.WriteField("k", 1); }
        public void SetField(string name, object value) { Got.Add(name + "=" + value); }
        /// <summary>
        /// Throwing UnknownFieldException marks every object field as unknown, which the codec
        /// tests use to check skipping.
        /// </summary>
        public IMessage MakeObjectField(string name) { throw new UnknownFieldException(name); }
        public void Validate(string prefix) { }
        public void Clear() { }
        public object Clone() { return this; }
        public string ToStringForLog() { return "custom"; }
        public string ToPrettyString() { return "pretty"; }
    }

    /// <summary>
    /// Messaging_Unknown is what SetFieldParse returns for a name the enum lacks.
    /// </summary>
    public enum Shade { Messaging_Unknown, Light, Dark }

    public class MessageTests
    {
        [Fact]
        public void GetInstanceUsesRegistrationThenFullTypeNameThenDynamicMessage()
        {
            var made = new DynamicMessage();
            // A registered factory wins for its type's full name. A name matching a loaded type
            // such as Probe yields a new instance of it, and an unknown name yields a message
            // carrying that name.
            MessageTypeManager.RegisterCustomInstantiate(typeof(MessageTests), () => made);
            Assert.Same(made, MessageTypeManager.GetInstance("Messaging.Tests.MessageTests"));
            Assert.IsType<Probe>(MessageTypeManager.GetInstance("Messaging.Tests.Probe"));
            Assert.Equal("No.Such", MessageTypeManager.GetInstance("No.Such").MessageTypeName);
        }

        [Fact]
        public void EnumHelperParsesKnownNamesAndKeepsUnknownOnes()
        {
            DynamicMessage dm = null;
            Assert.Equal(Shade.Dark, (Shade)EnumHelper.SetFieldParse("c", typeof(Shade), "Dark", ref dm));
            Assert.Null(dm);
            // An unknown name returns Messaging_Unknown and creates dm holding the original text
            // under the field name. A known name leaves dm null.
            Assert.Equal(Shade.Messaging_Unknown, (Shade)EnumHelper.SetFieldParse("c", typeof(Shade), "Pink", ref dm));
            dm.MessageTypeName = "D";
            Assert.Equal("D={ c='Pink' }", StringMessageWriter.MessageToStringForLog(dm));
        }

        [Fact]
        public void VerboseAndCompactTextHidePassword()
        {
            var m = new DynamicMessage { MessageTypeName = "Eldelin.Msg.T" };
            m.SetField("Password", "secret");
            m.SetField("s", "a\nb");
            m.MakeObjectField("o").SetField("x", 1);
            m.SetField("n", new DynamicMessage { MessageTypeName = "Eldelin.Msg.U" });
            // Password shows as <hidden> in both forms. A multi-line string is split over indented
            // lines in verbose form but escaped as \n in compact form, and compact form shows only
            // the last part of each type name.
            Assert.Equal("Eldelin.Msg.T: \n    Password: <hidden>\n    s: \n       a\n       b\n    o: \n       x: 1\n    n[Eldelin.Msg.U]: ",
                         StringMessageWriter.MessageToString(m));
            Assert.Equal("T={ Password='<hidden>' s='a\\nb' o={ x=1 } n[U]={ } }", StringMessageWriter.MessageToStringForLog(m));
        }

        [Fact]
        public void WriteHelperStartsAgainAfterAWaitedStop()
        {
            // Start must work again after a waited Stop, and the test passes if no call throws or
            // hangs.
            var h = new MessageWriteHelper(new XmlMessageEncoder(new System.IO.StringWriter()), false, System.TimeSpan.FromMilliseconds(10));
            h.Start();
            h.Stop(true);
            h.Start();
            h.Stop(true);
        }

        [Fact]
        public void CustomLogAndPrettyPrintMessagesUseTheirOwnText()
        {
            // A top-level Probe logs through ToStringForLog. Nested, it uses ToPrettyString when
            // the writer's second argument is true, and otherwise writes its Serialize output.
            Assert.Equal("custom", StringMessageWriter.MessageToStringForLog(new Probe()));
            var w = new StringMessageWriter("T", true);
            w.WriteObject("p", new Probe());
            Assert.Equal("T={ p=(pretty)", w.ToString());
            w = new StringMessageWriter("T");
            w.WriteObject("p", new Probe());
            Assert.Equal("T: \n    p: \n       k: 1", w.ToString());
        }
    }
}

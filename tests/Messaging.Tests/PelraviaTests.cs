using System.IO;
using System.Text;
using PELRAVIA;
using Xunit;

namespace Messaging.Tests
{
    public class PelraviaTests
    {
        [Fact]
        public void WriteElementWithNestedListsReadsBackAndSkips()
        {
            var ms = new MemoryStream();
            var w = new PELRAVIA.TextWriter(ms, TextWriterOptions.Pretty);
            w.WriteElement(DataType.ElementList, "outer",
                               DataType.ElementList, "inner", DataType.Int32, "a", -5, DataType.EndOfElementList,
                               DataType.String, "s", "x",
                           DataType.EndOfElementList);
            w.WriteInt32("after", 7);
            w.WriteEndElementList();

            var r = new PELRAVIA.TextReader(new MemoryStream(ms.ToArray()));
            Assert.True(r.Read());
            Assert.Equal(DataType.Document, r.DataType);
            Assert.True(r.Read());
            Assert.Equal("outer", r.Name);
            Assert.True(r.Skip());
            Assert.True(r.Read());
            Assert.Equal("after", r.Name);
            Assert.Equal(7, r.Int32);
            Assert.True(r.Read());
            Assert.Equal(DataType.EndOfElementList, r.DataType);
            Assert.False(r.Read());
        }
    }
}

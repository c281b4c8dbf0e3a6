/*
 * Tests the PELRAVIA text writer and reader and MyBinaryStreamReader. Text from TextWriter, in
 * pretty or compact layout and written under Swedish culture, must read back value by value.
 * Hand-written text checks Skip, Mark with ReadUntilMarker, where numbers and GUIDs end, and the
 * errors raised for bad input. Each Read advances one token and exposes its Name, DataType and
 * typed value, returning false past the document's end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using PELRAVIA;
using Xunit;

namespace Messaging.Tests
{
    public class PelraviaTests
    {
        /// <summary>
        /// TextReader reads from a stream, so the literal is wrapped as UTF-8 bytes.
        /// </summary>
        private static PELRAVIA.TextReader _Reader(string s)
        {
            return new PELRAVIA.TextReader(new MemoryStream(Encoding.UTF8.GetBytes(s)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EveryDataTypeReadsBackUnderSwedishCulture(bool compact)
        {
            var g = Guid.NewGuid();
            var bytes = new byte[100];
            // The fixed seed makes the byte payload identical on every run.
            new Random(1).NextBytes(bytes);
            CultureInfo old = CultureInfo.CurrentCulture;
            var ms = new MemoryStream();
            try
            {
                // Writing under sv-SE checks that numbers are formatted the same in any culture.
                // The old culture is restored before reading.
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
                var w = new PELRAVIA.TextWriter(ms, compact ? TextWriterOptions.Compact : TextWriterOptions.Pretty);
                w.WriteInt32("i", -7);
                w.WriteInt32("z", 0);
                w.WriteInt64("l", long.MinValue);
                w.WriteGuid("g", g);
                // A quote and a backslash in the Sooid test escaping in that field.
                w.WriteSooid("o", Sooid.Parse("a'b\\c"));
                // Infinities and NaN must read back as the same special values.
                foreach (double d in new[] { -1.5, 3, 1e20, double.PositiveInfinity, double.NegativeInfinity, double.NaN })
                    w.WriteDouble("d", d);
                w.WriteBoolean("t", true);
                w.WriteBoolean("f", false);
                w.WriteString("s", "q\"\\\n\r\t'é");
                w.WriteByteStream("b", bytes);
                w.WriteByteStream("e", new byte[0]);
                // Two lists are opened and three ends are written, and the reader below sees all
                // three ends before Read returns false.
                w.WriteBeginElementList("L");
                w.WriteBeginElementList("M");
                w.WriteInt32("x", 1);
                w.WriteEndElementList();
                w.WriteEndElementList();
                w.WriteEndElementList();
            }
            finally
            {
                CultureInfo.CurrentCulture = old;
            }

            var r = new PELRAVIA.TextReader(new MemoryStream(ms.ToArray()));
            // The first Read yields the document header with version 1.
            Assert.True(r.Read());
            Assert.Equal(1u, r.DocumentVersion);
            r.Read();
            Assert.Equal(-7, r.Int32);
            r.Read();
            Assert.Equal(0, r.Int32);
            r.Read();
            Assert.Equal(long.MinValue, r.Int64);
            r.Read();
            Assert.Equal(g, r.Guid);
            r.Read();
            Assert.Equal("a'b\\c", r.Sooid.ToString());
            foreach (double d in new[] { -1.5, 3, 1e20, double.PositiveInfinity, double.NegativeInfinity, double.NaN })
            {
                r.Read();
                Assert.Equal(d, r.Double);
            }
            r.Read();
            Assert.True(r.Boolean);
            r.Read();
            Assert.False(r.Boolean);
            r.Read();
            Assert.Equal("q\"\\\n\r\t'é", r.String);
            r.Read();
            Assert.Equal(bytes, r.Bytes);
            r.Read();
            Assert.Empty(r.Bytes);
            // Reading L gives its name, and the next Read is the start of M, reported as
            // ElementList.
            r.Read();
            Assert.Equal("L", r.Name);
            r.Read();
            Assert.Equal(DataType.ElementList, r.DataType);
            r.Read();
            Assert.Equal(("x", 1), (r.Name, r.Int32));
            for (int i = 0; i < 3; i++)
            {
                Assert.True(r.Read());
                Assert.Equal(DataType.EndOfElementList, r.DataType);
            }
            Assert.False(r.Read());
        }

        [Fact]
        public void WriteElementWithNestedListsReadsBackAndSkips()
        {
            var ms = new MemoryStream();
            var w = new PELRAVIA.TextWriter(ms, TextWriterOptions.Pretty);
            // WriteElement takes a flat sequence of type, name and value, with each list closed by
            // an EndOfElementList entry. Here outer holds inner and s.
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
            // Skip on a list start consumes the whole list including inner, so the next Read lands
            // on after.
            Assert.True(r.Skip());
            Assert.True(r.Read());
            Assert.Equal("after", r.Name);
            Assert.Equal(7, r.Int32);
            Assert.True(r.Read());
            Assert.Equal(DataType.EndOfElementList, r.DataType);
            Assert.False(r.Read());
        }

        [Fact]
        public void ReadUntilMarkerStopsOnceAtTheEndOfTheMarkedList()
        {
            // The second Read stops on L. Mark records that list, so ReadUntilMarker walks its
            // children and its end token, returns false once, and plain Read then continues with
            // c.
            var r = _Reader("V1 { L { a 1 b 2 } c 3 }");
            r.Read();
            r.Read();
            r.Mark();
            Assert.True(r.ReadUntilMarker());
            Assert.Equal("a", r.Name);
            Assert.True(r.ReadUntilMarker());
            Assert.Equal("b", r.Name);
            Assert.True(r.ReadUntilMarker());
            Assert.Equal(DataType.EndOfElementList, r.DataType);
            Assert.False(r.ReadUntilMarker());
            Assert.True(r.Read());
            Assert.Equal(("c", 3), (r.Name, r.Int32));
        }

        [Fact]
        public void NumbersAndGuidsEndRightBeforeTheNextToken()
        {
            var g = Guid.NewGuid();
            // Closing braces follow the values with no space, and one GUID is itself braced. Each
            // value must end right before the brace for the list to close. 0x1F reads as 31.
            var r = _Reader("V1 { L { a -5} h 0x1F M { g 0g" + g + "} B { b 0g{" + g + "}} z 0}");
            r.Read();
            r.Read();
            Assert.Equal("L", r.Name);
            r.Read();
            Assert.Equal(("a", -5), (r.Name, r.Int32));
            r.Read();
            Assert.Equal(DataType.EndOfElementList, r.DataType);
            r.Read();
            Assert.Equal(("h", 31), (r.Name, r.Int32));
            // Each pass reads the list name, then the GUID field, then the list end.
            foreach (string name in new[] { "g", "b" })
            {
                r.Read();
                r.Read();
                Assert.Equal((name, g), (r.Name, r.Guid));
                r.Read();
                Assert.Equal(DataType.EndOfElementList, r.DataType);
            }
            r.Read();
            Assert.Equal(("z", 0), (r.Name, r.Int32));
            r.Read();
            Assert.Equal(DataType.EndOfElementList, r.DataType);
            Assert.False(r.Read());
        }

        [Fact]
        public void BadInputGivesParseErrors()
        {
            var r = _Reader("V1 {\n a 1.2.3 }");
            r.Read();
            Assert.Equal(2, Assert.Throws<ParseException>(() => r.Read()).Line);
            Assert.StartsWith("Expected 'V1'", Assert.Throws<ParseException>(() => _Reader("").Read()).Message);
            Assert.Equal(2u, Assert.Throws<InvalidDocumentVersionException>(() => _Reader("V2 {").Read()).Version);
        }

        [Fact]
        public void StreamReaderSkipsLongRunsAndRejectsShortReads()
        {
            // Only the last byte is non-zero. After skipping 20 bytes, ReadInt32 reads 0,0,0,9 and
            // returns 9, so the most significant byte comes first.
            var data = new byte[24];
            data[23] = 9;
            var r = new MyBinaryStreamReader(new MemoryStream(data));
            r.SkipBytes(20);
            Assert.Equal(9, r.ReadInt32());
            r = new MyBinaryStreamReader(new MemoryStream(new byte[4]));
            // Asking for 8 bytes from a 4-byte stream throws EndOfStreamException rather than
            // returning fewer.
            Assert.Throws<EndOfStreamException>(() => r.ReadBytes(8));
        }
    }
}

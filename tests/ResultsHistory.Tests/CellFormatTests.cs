/*
 * Pins down CellFormat's two renderings of a result cell. Display gives the one-line grid text,
 * and IsLink marks cells that text cannot show whole. ForViewer gives the full text, with XML and
 * JSON indented and binary as a hex dump.
 */
using Xunit;

namespace ResultsHistory.Tests
{
    public class CellFormatTests
    {
        [Fact]
        public void DisplayClipsToOneLine()
        {
            Assert.Equal("", CellFormat.Display(ColumnKind.Text, null));
            Assert.Equal("a b c d", CellFormat.Display(ColumnKind.Text, "a\r\nb\nc\td"));
            // Text is cut to 250 characters plus an ellipsis, which is why 251 characters make
            // IsLink true further down.
            Assert.Equal(new string('x', 250) + "…", CellFormat.Display(ColumnKind.Text, new string('x', 300)));
            var hex = "0x" + new string('A', 200);
            // Binary keeps 130 characters of its hex and adds a byte count: the 200 hex digits
            // after 0x are 100 bytes.
            Assert.Equal(hex.Substring(0, 130) + "…  (100 bytes)", CellFormat.Display(ColumnKind.Binary, hex));
            Assert.Equal("0xAB", CellFormat.Display(ColumnKind.Binary, "0xAB"));
        }

        [Theory]
        [InlineData(ColumnKind.Xml, "<a/>", true)]
        [InlineData(ColumnKind.Json, "NULL", false)]
        [InlineData(ColumnKind.Text, "", false)]
        [InlineData(ColumnKind.Text, "a\tb", false)]
        [InlineData(ColumnKind.Text, "a\nb", true)]
        [InlineData(ColumnKind.Binary, "0xABCD", false)]
        public void LinksAreCellsTheGridCannotShowWhole(object kind, string value, bool link)
        {
            Assert.Equal(link, CellFormat.IsLink((ColumnKind)kind, value));
            // Only the case with the empty value goes on, so these length limits are checked once
            // across the six cases.
            if (value != "") return;
            Assert.True(CellFormat.IsLink(ColumnKind.Text, new string('x', 251)));
            Assert.True(CellFormat.IsLink(ColumnKind.Binary, "0x" + new string('0', 130)));
        }

        [Fact]
        public void ViewerIndentsXmlAndJson()
        {
            // Whitespace between elements is dropped, children are indented two spaces with CRLF
            // line breaks, and a second top-level element gets its own line.
            Assert.Equal("<a>\r\n  <b>1</b>\r\n</a>\r\n<c />", CellFormat.ForViewer(ColumnKind.Xml, "<a> <b>1</b></a><c/>"));
            Assert.Equal("{\r\n  \"a\": [\r\n    1,\r\n    \"x\\\"}\"\r\n  ],\r\n  \"b\": {}\r\n}",
                CellFormat.ForViewer(ColumnKind.Json, "{\"a\":[1, \"x\\\"}\"], \"b\": { }}"));
            // Unbalanced JSON and broken XML are shown raw.
            Assert.Equal("{\"a\":1", CellFormat.ForViewer(ColumnKind.Json, "{\"a\":1"));
            Assert.Equal("<a>", CellFormat.ForViewer(ColumnKind.Xml, "<a>"));
        }

        [Fact]
        public void ViewerDumpsBinaryAsHex()
        {
            // A dump line is an 8-digit hex offset, then the bytes with a wider gap after the
            // eighth, padded to 49 characters, then the bytes as text with control bytes as dots.
            // Here 5 bytes leave 34 spaces of padding.
            Assert.Equal("00000000  41 42 43 00 7F " + new string(' ', 34) + "  ABC..",
                CellFormat.ForViewer(ColumnKind.Binary, "0x414243007F"));
            var dump = CellFormat.ForViewer(ColumnKind.Binary, "0x" + string.Concat(System.Linq.Enumerable.Repeat("41", 17)));
            Assert.Equal("00000000  41 41 41 41 41 41 41 41  41 41 41 41 41 41 41 41   AAAAAAAAAAAAAAAA\r\n00000010  41 " + new string(' ', 46) + "  A", dump);
            Assert.Equal("0xZZ", CellFormat.ForViewer(ColumnKind.Binary, "0xZZ"));
        }
    }
}

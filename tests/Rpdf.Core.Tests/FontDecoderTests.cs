/*
 * Tests PdfFontDecoder on ToUnicode CMap parsing, and on fonts whose text and widths come from a
 * simple encoding with Differences or from a CID font.
 */
using System.Text;
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class FontDecoderTests
{
    private static PdfFontInfo Build(string fontDict, params string[] objects)
    {
        // The catalog is object 1, so extra objects start at 2. The font dictionary itself is
        // lexed from the string, and only its references resolve through the parser.
        var parser = PdfDocumentParser.Parse(PdfBuilder.Build("", ["<< /Type /Catalog >>", .. objects]));
        return PdfFontDecoder.BuildFont((PdfDict)new PdfLexer(Encoding.ASCII.GetBytes(fontDict)).ReadObject()!, parser);
    }

    [Fact]
    public void ParseToUnicodeCMap_ReadsBfcharAndBothBfrangeForms()
    {
        var map = new Dictionary<int, string>();
        PdfFontDecoder.ParseToUnicodeCMap(Encoding.ASCII.GetBytes(
            "2 beginbfchar <0003> <0020> <0010> <4E2D6587> endbfchar\n" +
            "2 beginbfrange <0020> <0022> <0041> <0030> <0031> [<D83DDE00> <0078>] endbfrange"), map);

        Assert.Equal(" ", map[3]);
        Assert.Equal("中文", map[0x10]);
        // The first bfrange form increments the destination, so codes 0x20–0x22 map upward from
        // U+0041. The array form gives one destination per code, and D83D DE00 is a surrogate pair
        // for a single character.
        Assert.Equal(("A", "B", "C"), (map[0x20], map[0x21], map[0x22]));
        Assert.Equal(("😀", "x"), (map[0x30], map[0x31]));
    }

    [Fact]
    public void BuildFont_DifferencesOverrideBaseEncoding()
    {
        var font = Build("<< /Subtype /Type1 /BaseFont /Times-BoldItalic /FirstChar 65 /Widths [600 700] " +
                         "/Encoding << /BaseEncoding /MacRomanEncoding /Differences [65 /bullet /uni4E2D 210 /quotedblleft] >> >>");

        var (text, width) = font.DecodeAndMeasure([65, 66, 67, 210, 211]);

        Assert.Equal("•中C“”", text);
        // Widths cover codes 65 and 66 only (FirstChar 65, two entries), so 67, 210 and 211 each
        // count 500. Code 211 has no Difference and takes its character from MacRomanEncoding.
        Assert.Equal(600 + 700 + 3 * 500, width);
        Assert.True(font.IsBold && font.IsItalic);
    }

    [Fact]
    public void BuildFont_CidFontWidthsAndToUnicode()
    {
        var font = Build("<< /Subtype /Type0 /BaseFont /SimSun /Encoding /Identity-H /DescendantFonts [2 0 R] /ToUnicode 3 0 R >>",
            "<< /Subtype /CIDFontType2 /DW 900 /W [1 [250 260] 10 12 333] /FontDescriptor << /FontWeight 700 >> >>",
            PdfBuilder.Stream("", "1 beginbfchar <000B> <4E2D> endbfchar"));

        var (text, width) = font.DecodeAndMeasure([0, 1, 0, 2, 0, 11, 0, 0x41, 0, 50]);

        Assert.Equal("中A2", text);
        // Identity-H reads two bytes per code, giving CIDs 1, 2, 11, 0x41 and 50. The first two
        // take 250 and 260, CID 11 falls in the 10–12 range at 333, and the other two use DW 900.
        Assert.Equal(250 + 260 + 333 + 900 + 900, width);
        Assert.True(font.IsTwoByte && font.IsBold);
    }
}

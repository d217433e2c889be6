/*
 * Runs PdfStreamCodec.Decode over raw bytes using a stream dictionary read by PdfLexer. It covers
 * each filter by full and short name, a filter array applied in order, an unknown filter passing
 * data through unchanged, and a PNG predictor applied after Flate.
 */
using System.Text;
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class StreamCodecTests
{
    /// <summary>
    /// The resolver returns each object unchanged because these dictionaries contain no indirect
    /// references.
    /// </summary>
    private static byte[] Decode(byte[] raw, string dict) =>
        PdfStreamCodec.Decode(raw, (PdfDict)new PdfLexer(Encoding.ASCII.GetBytes(dict)).ReadObject()!, o => o);

    /// <summary>
    /// In the hex case the odd final digit 2 is padded to 0x20, a space. In the run-length case
    /// length byte 2 copies three bytes, 0xFE repeats x 257-254 = 3 times, and 0x80 ends the data,
    /// so zz is ignored.
    /// </summary>
    [Theory]
    [InlineData("<< /Filter /ASCIIHexDecode >>", "48 65 6c6C6f 2>", "Hello ")]
    [InlineData("<< /Filter /A85 >>", "87cURD]j7BEbo7~>", "Hello world")]
    [InlineData("<< /Filter /RunLengthDecode >>", "\u0002abc\u00FEx\u0080zz", "abcxxx")]
    [InlineData("<< /Filter /LZWDecode >>", "\u0080\u000B\u0060\u0050\u0022\u000C\u000C\u0085\u0001", "-----A---B")]
    [InlineData("<< /Filter [/AHx /RL] >>", "02616263FE7880>", "abcxxx")]
    [InlineData("<< /Filter /Unknown >>", "as is", "as is")]
    public void Decode_AppliesEachFilter(string dict, string raw, string expected)
    {
        Assert.Equal(expected, Encoding.Latin1.GetString(Decode(Encoding.Latin1.GetBytes(raw), dict)));
    }

    [Fact]
    public void Decode_FlateWithPngPredictor()
    {
        // Two rows of three bytes: the first unfiltered, the second with the Up filter.
        byte[] rows = [0, 10, 20, 30, 2, 1, 2, 3];
        var decoded = Decode(PdfStreamCodec.FlateEncode(rows),
            "<< /Filter /FlateDecode /DecodeParms << /Predictor 12 /Columns 3 >> >>");
        // The second row adds 1, 2, 3 to the row above: 11, 22, 33.
        Assert.Equal(new byte[] { 10, 20, 30, 11, 22, 33 }, decoded);
    }
}

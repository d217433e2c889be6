/*
 * Checks that PdfContentExtractor turns a page's content stream into positioned text spans, ruling
 * lines and images, using small PDFs built by PdfBuilder and parsed by PdfDocumentParser. Expected
 * coordinates are in points measured from the top of the page, so a PDF y becomes the page height
 * minus y.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class ContentExtractorTests
{
    /// <summary>
    /// Only the first page of each built document is extracted.
    /// </summary>
    private static PageExtractResult Extract(byte[] pdf)
    {
        var parser = PdfDocumentParser.Parse(pdf);
        return PdfContentExtractor.ExtractPage(parser, parser.Pages[0]);
    }

    [Fact]
    public void ExtractPage_GivesTextLinesAndImagesInPaintOrder()
    {
        var result = Extract(PdfBuilder.SinglePage(
            "0.2 0.4 0.6 rg BT /F2 12 Tf 72 700 Td (Hello) Tj ET " +
            "72 650 400 0.8 re f 300 100 0.8 200 re f " +
            "q 100 0 0 50 72 300 cm /Im1 Do Q",
            extraResources: "/XObject << /Im1 6 0 R >>",
            extraObjects: PdfBuilder.Stream("/Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8",
                new byte[] { 0, 255, 255, 0 })));

        Assert.Equal(612, result.WidthPt);
        var span = Assert.Single(result.TextSpans);
        // The page is 792 pt tall, so the baseline at PDF y 700 lands at 92; the fill colour 0.2
        // 0.4 0.6, scaled by 255, packs to 0x33, 0x66, 0x99.
        Assert.Equal(("Hello", 72.0, 92.0, 12.0, true, 0x336699u), (span.Text, span.X, span.Y, span.FontSize, span.IsBold, span.ColorRgb));
        Assert.Equal(2, result.Lines.Count);
        // Thin filled rectangles count as lines. The 0.8 pt high bar centres at y 650.4, which is
        // 141.6 from the top, and the 0.8 pt wide bar centres at x 300.4.
        Assert.True(result.Lines[0].IsHorizontal);
        Assert.Equal(141.6, result.Lines[0].Y1, 6);
        Assert.True(result.Lines[1].IsVertical);
        Assert.Equal(300.4, result.Lines[1].X1, 6);
        var image = Assert.Single(result.Images);
        // The cm matrix maps the unit image to 100 by 50 at (72,300); its top edge at 350 is 442
        // from the top of the page.
        Assert.Equal((72.0, 442.0, 100.0, 50.0, "image/png"), (image.X, image.Y, image.WidthPt, image.HeightPt, image.MimeType));
    }

    [Fact]
    public void ExtractPage_PositionsTextUnderCmTmTdAndTj()
    {
        var spans = Extract(PdfBuilder.SinglePage(
            "q 2 0 0 2 10 20 cm BT /F1 10 Tf 1 0 0 1 30 40 Tm [(A) -1000 (B)] TJ 5 -20 Td (C) Tj ET Q " +
            "BT /F1 10 Tf 3 Tw 100 100 Td (A B) Tj (D) Tj ET")).TextSpans;

        // The two strings of the TJ array give separate spans, so the two text objects yield A, B,
        // C, "A B" and D.
        Assert.Equal(5, spans.Count);
        // A at (30,40) in text space, (70,100) on the page; Helvetica without widths advances 500
        // units, so B starts 5 + 10 text units on; C's line starts at (35,20).
        Assert.Equal((70.0, 692.0, 20.0), (spans[0].X, spans[0].Y, spans[0].FontSize));
        Assert.Equal((100.0, 692.0), (spans[1].X, spans[1].Y));
        // C's line start (35,20) is scaled by 2 and shifted to (80,60) on the page, and 792 − 60
        // gives 732.
        Assert.Equal((80.0, 732.0), (spans[2].X, spans[2].Y));
        // Word spacing widens the space in "A B" by 3 units: 15 + 3 wide, so D starts at 118.
        Assert.Equal((100.0, 18.0), (spans[3].X, spans[3].Width));
        Assert.Equal(118.0, spans[4].X);
    }

    [Fact]
    public void ExtractPage_ImageXObjects_FlateRgbBecomesPngAndJpegPassesThrough()
    {
        byte[] rgb = [255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9];
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
        var result = Extract(PdfBuilder.SinglePage(
            "q 20 0 0 20 0 0 cm /Im1 Do Q q 30 0 0 30 100 100 cm /Im2 Do Q",
            extraResources: "/XObject << /Im1 6 0 R /Im2 7 0 R >>",
            extraObjects:
            [
                PdfBuilder.Stream("/Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode",
                    PdfStreamCodec.FlateEncode(rgb)),
                PdfBuilder.Stream("/Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", jpeg)
            ]));

        Assert.Equal(2, result.Images.Count);
        var png = result.Images[0].ImageBytes;
        Assert.Equal("image/png", result.Images[0].MimeType);
        // After the signature comes IHDR: its length at byte 8, its type at 12 and its data at 16,
        // holding width, height, bit depth 8 and colour type 2 for RGB.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
        Assert.Equal("IHDR", Encoding.ASCII.GetString(png, 12, 4));
        Assert.Equal((2, 2, (byte)8, (byte)2), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), png[24], png[25]));
        // IHDR data is 13 bytes plus a 4-byte CRC, so the IDAT length field starts at 16 + 13 + 4
        // = 33, its type at 37 and its data at 41.
        int idatLength = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33));
        Assert.Equal("IDAT", Encoding.ASCII.GetString(png, 37, 4));
        using var inflated = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(png, 41, idatLength), CompressionMode.Decompress)) z.CopyTo(inflated);
        // Each 2-pixel RGB row is 6 bytes preceded by filter byte 0, so the inflated data is 2 × 7
        // = 14 bytes.
        Assert.Equal(new byte[] { 0, 255, 0, 0, 0, 255, 0, 0, 0, 0, 255, 9, 9, 9 }, inflated.ToArray());
        // IEND carries no data, so its type sits 8 bytes before the end, just ahead of its CRC.
        Assert.Equal("IEND", Encoding.ASCII.GetString(png, png.Length - 8, 4));

        Assert.Equal("image/jpeg", result.Images[1].MimeType);
        // DCTDecode data is already JPEG and comes out byte for byte.
        Assert.Equal(jpeg, result.Images[1].ImageBytes);
    }
}

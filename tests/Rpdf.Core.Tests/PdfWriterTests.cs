/*
 * Writes an EditableDocument with PdfWriter.WriteToBytes, parses the bytes back and checks what a
 * reader sees. Mixed Chinese and Latin text, including the title and author, round-trips through a
 * two-byte font. In the image test, a PNG with alpha becomes an image plus a DeviceGray soft mask,
 * and a four-component JPEG keeps DeviceCMYK. An interlaced PNG does not appear among the page's
 * image objects.
 */
using System.Buffers.Binary;
using Rpdf.Core.Model;
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class PdfWriterTests
{
    [Fact]
    public void WriteToBytes_ChineseAndLatinTextReadsBack()
    {
        var doc = new EditableDocument { Title = "季度报告 Q3", Author = "李雷" };
        var page = new EditablePage { PageNumber = 1 };
        page.Blocks.Add(ParagraphBlock.FromText("季度报告", ParagraphRole.Heading1, 20, true, DocAlignment.Center, 0x000000u, "黑体"));
        page.Blocks.Add(ParagraphBlock.FromText("Revenue 增长 12%", ParagraphRole.Normal, 11, false, DocAlignment.Left, 0x2B2A28u, "等线"));
        var table = new TableBlock();
        var row = new TableRowData { IsHeader = true };
        foreach (var text in new[] { "地区", "Sales" })
        {
            var cell = new TableCellData();
            cell.Paragraphs.Add(ParagraphBlock.FromText(text, ParagraphRole.Normal, 10, false, DocAlignment.Left, 0x2B2A28u, "等线"));
            row.Cells.Add(cell);
        }
        table.Rows.Add(row);
        page.Blocks.Add(table);
        doc.Pages.Add(page);

        var parser = PdfDocumentParser.Parse(PdfWriter.WriteToBytes(doc));

        Assert.Equal(("季度报告 Q3", "李雷"), (parser.Title, parser.Author));
        // The spans come back in drawing order: heading, body paragraph, then the table cells left
        // to right.
        var spans = PdfContentExtractor.ExtractPage(parser, Assert.Single(parser.Pages)).TextSpans;
        Assert.Equal(new[] { "季度报告", "Revenue 增长 12%", "地区", "Sales" }, spans.Select(s => s.Text));
        Assert.True(spans[0].IsBold);
        // The size is compared to three decimal places, so a small rounding in the written text
        // matrix still passes.
        Assert.Equal(20, spans[0].FontSize, 3);
        // Resolves the page's /F1 font. IsTwoByte shows the text was written with two-byte
        // character codes, not single bytes.
        var font = PdfFontDecoder.BuildFont((PdfDict)parser.Resolve(((PdfDict)parser.Pages[0].Resources.Get("Font")!).Get("F1"))!, parser);
        Assert.True(font.IsTwoByte);
    }

    [Fact]
    public void WriteToBytes_PngWithAlphaGetsSoftMaskAndJpegKeepsItsColourSpace()
    {
        // 2x2 RGBA PNGs, CRCs left zero (the writer does not check them). The first has its rows
        // filtered None and Up; the second is Adam7-interlaced (passes 1, 6 and 7), which the
        // writer leaves out rather than reading its passes as rows.
        static byte[] Png(byte interlace, byte[] scanlines)
        {
            // Writes the PNG signature, then chunks of big-endian length, type, data and four zero
            // CRC bytes.
            using var png = new MemoryStream();
            png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            void Chunk(string type, byte[] data)
            {
                var len = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
                png.Write(len);
                png.Write(System.Text.Encoding.ASCII.GetBytes(type));
                png.Write(data);
                png.Write(new byte[4]);
            }
            // IHDR fields: width 2, height 2, bit depth 8, colour type 6 (RGBA), compression 0,
            // filter 0, then the interlace flag.
            Chunk("IHDR", [0, 0, 0, 2, 0, 0, 0, 2, 8, 6, 0, 0, interlace]);
            Chunk("IDAT", PdfStreamCodec.FlateEncode(scanlines));
            Chunk("IEND", []);
            return png.ToArray();
        }
        // SOI, then a baseline frame header: 8-bit, 2x2, four components (CMYK).
        byte[] cmykJpeg = [0xFF, 0xD8, 0xFF, 0xC0, 0, 20, 8, 0, 2, 0, 2, 4, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0, 4, 0x11, 0, 0xFF, 0xD9];
        var doc = new EditableDocument();
        var page = new EditablePage();
        // Row one uses filter 0 and holds (255,0,0,128) and (0,0,255,64). Row two uses filter 2
        // (Up), so its bytes are added to the row above and give (255,0,0,255) and (0,0,255,255).
        page.Blocks.Add(new ImageBlock { ImageBytes = Png(0, [0, 255, 0, 0, 128, 0, 0, 255, 64, 2, 0, 0, 0, 127, 0, 0, 0, 191]), WidthPt = 200, HeightPt = 100 });
        page.Blocks.Add(new ImageBlock { ImageBytes = cmykJpeg, WidthPt = 50, HeightPt = 50 });
        // With the interlace flag set, these bytes are Adam7 pass data rather than plain rows.
        page.Blocks.Add(new ImageBlock { ImageBytes = Png(1, [0, 255, 0, 0, 128, 0, 0, 255, 0, 64, 0, 0, 0, 0, 255, 0, 0, 0, 255]), WidthPt = 50, HeightPt = 50 });
        doc.Pages.Add(page);

        var parser = PdfDocumentParser.Parse(PdfWriter.WriteToBytes(doc));

        var xobjects = (PdfDict)parser.Pages[0].Resources.Get("XObject")!;
        var image = (PdfStream)parser.Resolve(xobjects.Get("Im1"))!;
        // The colour channels of the rows traced above, with alpha removed, give these twelve RGB
        // bytes.
        Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 255, 255, 0, 0, 0, 0, 255 }, parser.DecodeStream(image));
        var mask = Assert.IsType<PdfStream>(parser.Resolve(image.Dict.Get("SMask")));
        Assert.Equal("DeviceGray", mask.Dict.GetName("ColorSpace"));
        // The alpha bytes 128, 64, 255, 255 move into the soft mask in pixel order.
        Assert.Equal(new byte[] { 128, 64, 255, 255 }, parser.DecodeStream(mask));
        // The JPEG's frame header lists four components, which maps to DeviceCMYK.
        Assert.Equal("DeviceCMYK", ((PdfStream)parser.Resolve(xobjects.Get("Im2"))!).Dict.GetName("ColorSpace"));
        // Only two image objects exist, so the interlaced PNG is not embedded.
        Assert.Equal(2, xobjects.Entries.Count);
        var drawn = PdfContentExtractor.ExtractPage(parser, parser.Pages[0]).Images;
        // The first image is drawn at the 200 by 100 point size set on its block.
        Assert.Equal((200.0, 100.0), (drawn[0].WidthPt, drawn[0].HeightPt));
        Assert.Equal(2, drawn.Count);
    }
}

/*
 * Tests PdfDocumentParser on hand-built files. The cases cover document info, page tree
 * inheritance, cross-reference streams with compressed objects, recovery from wrong xref offsets,
 * and stream lengths that overrun the data. PdfBuilder.Build numbers the objects from 1 in the
 * order given, and its first argument carries extra trailer entries such as /Info.
 */
using System.Text;
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class DocumentParserTests
{
    [Fact]
    public void Parse_OpensPagesAndInfo()
    {
        var pdf = PdfBuilder.Build("/Info 6 0 R",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 5 0 R >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /CropBox [10 10 290 390] >>",
            PdfBuilder.Stream("", "BT ET"),
            "<< /Title (Annual report) /Author (Li Lei) >>");

        var parser = PdfDocumentParser.Parse(pdf);

        Assert.Equal("Annual report", parser.Title);
        Assert.Equal("Li Lei", parser.Author);
        Assert.Equal(2, parser.Pages.Count);
        // Pages keep the reference of their page object, here object 4 for the second kid.
        Assert.Equal(new PdfRef(4, 0), parser.Pages[1].PageRef);
        Assert.Equal(new[] { 0.0, 0, 612, 792 }, parser.Pages[0].MediaBox);
        // The first page has no CropBox, so it falls back to its MediaBox.
        Assert.Equal(new[] { 0.0, 0, 612, 792 }, parser.Pages[0].CropBox);
        Assert.Equal(new[] { 10.0, 10, 290, 390 }, parser.Pages[1].CropBox);
    }

    [Fact]
    public void Parse_TitleInUtf16()
    {
        var pdf = PdfBuilder.Build("/Info 4 0 R",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R >>",
            "<< /Title <FEFF6D4B8BD5004100200042> >>");

        // The FEFF prefix marks the string as UTF-16 big-endian; the remaining 10 bytes are read
        // as five 2-byte code units, giving the five expected characters.
        Assert.Equal("测试A B", PdfDocumentParser.Parse(pdf).Title);
    }

    [Fact]
    public void Parse_InheritsMediaBoxResourcesAndRotateThroughThePageTree()
    {
        var pdf = PdfBuilder.Build("",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 2 /MediaBox [0 0 300 400] /Rotate 90 /Resources << /Font << /F1 6 0 R >> >> >>",
            "<< /Type /Pages /Parent 2 0 R /Kids [4 0 R 5 0 R] /Count 2 /Resources << /Font << /F2 6 0 R >> >> >>",
            "<< /Type /Page /Parent 3 0 R >>",
            "<< /Type /Page /Parent 3 0 R /MediaBox [0 0 100 200] /Rotate -90 >>",
            PdfBuilder.HelveticaFont);

        var pages = PdfDocumentParser.Parse(pdf).Pages;

        Assert.Equal(2, pages.Count);
        // The first page has no MediaBox or Rotate of its own and takes both from the root Pages
        // node, two levels up.
        Assert.Equal(new[] { 0.0, 0, 300, 400 }, pages[0].MediaBox);
        Assert.Equal(90, pages[0].Rotate);
        var fonts = Assert.IsType<PdfDict>(pages[0].Resources.Get("Font"));
        // Resources merge across levels: F1 comes from the root and F2 from the middle node, and
        // the page sees both.
        Assert.True(fonts.ContainsKey("F1") && fonts.ContainsKey("F2"));
        Assert.Equal(new[] { 0.0, 0, 100, 200 }, pages[1].MediaBox);
        // The page's own Rotate overrides the inherited 90, and the negative value is normalised,
        // so -90 reads as 270.
        Assert.Equal(270, pages[1].Rotate);
    }

    [Fact]
    public void Parse_ReadsXrefStreamAndObjectStream()
    {
        // Objects 1-3 live in object stream 5; the xref stream (object 6) has W [1 2 1].
        string header = "1 0 2 40 3 90 ";
        string objs = "<< /Type /Catalog /Pages 2 0 R >>".PadRight(40) +
                      "<< /Type /Pages /Kids [3 0 R] /Count 1 >>".PadRight(50) +
                      "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >>";
        var sb = new StringBuilder("%PDF-1.7\n");
        int off4 = sb.Length;
        sb.Append("4 0 obj\n" + PdfBuilder.Stream("", "BT ET") + "\nendobj\n");
        int off5 = sb.Length;
        sb.Append("5 0 obj\n" + PdfBuilder.Stream($"/Type /ObjStm /N 3 /First {header.Length}", header + objs) + "\nendobj\n");
        int off6 = sb.Length;
        // With W [1 2 1], each entry is a type byte, a 2-byte big-endian second field and a 1-byte
        // third field, so the offsets in this file must stay below 65536.
        byte[] Entry(int type, int f2, int f3) => [(byte)type, (byte)(f2 >> 8), (byte)f2, (byte)f3];
        // Entry type 0 marks object 0 free. Type 2 places objects 1–3 in stream 5 at index 0–2,
        // and type 1 gives byte offsets for objects 4–6.
        var table = new[] { Entry(0, 0, 255), Entry(2, 5, 0), Entry(2, 5, 1), Entry(2, 5, 2), Entry(1, off4, 0), Entry(1, off5, 0), Entry(1, off6, 0) }
            .SelectMany(e => e).ToArray();
        sb.Append("6 0 obj\n" + PdfBuilder.Stream("/Type /XRef /Size 7 /W [1 2 1] /Root 1 0 R", table) + "\nendobj\n");
        // There is no trailer dictionary: /Root and /Size come from the xref stream's own
        // dictionary, which startxref points at.
        sb.Append($"startxref\n{off6}\n%%EOF\n");

        var parser = PdfDocumentParser.Parse(Encoding.Latin1.GetBytes(sb.ToString()));

        var page = Assert.Single(parser.Pages);
        Assert.Equal(new[] { 0.0, 0, 200, 100 }, page.MediaBox);
        Assert.IsType<PdfStream>(parser.Resolve(page.Dict.Get("Contents")));
    }

    [Fact]
    public void Parse_DamagedXrefIsRecoveredByLinearScan()
    {
        var good = PdfBuilder.SinglePage("BT /F1 12 Tf 72 700 Td (Recovered) Tj ET");
        // Bytes inserted after the header shift every object away from its xref offset.
        var text = Encoding.Latin1.GetString(good).Replace("%PDF-1.7\n", "%PDF-1.7\n%garbage-garbage-gar\n");

        var parser = PdfDocumentParser.Parse(Encoding.Latin1.GetBytes(text));

        var page = Assert.Single(parser.Pages);
        Assert.Equal("Recovered", Assert.Single(PdfContentExtractor.ExtractPage(parser, page).TextSpans).Text);
    }

    [Fact]
    public void Parse_StreamLengthPastTheDataFallsBackToEndstream()
    {
        var pdf = PdfBuilder.Build("",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length 2147483600 >>\nstream\nBT /F1 12 Tf 10 50 Td (Body) Tj ET\nendstream",
            PdfBuilder.HelveticaFont);

        var parser = PdfDocumentParser.Parse(pdf);

        Assert.Equal("Body", Assert.Single(PdfContentExtractor.ExtractPage(parser, parser.Pages[0]).TextSpans).Text);
    }
}

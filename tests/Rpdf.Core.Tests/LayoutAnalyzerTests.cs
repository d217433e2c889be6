/*
 * Builds single-page PDFs in code, parses them, runs layout analysis and checks the blocks that
 * come out. The cases cover headings ranked by font size and weight, wrapped lines joined into one
 * paragraph, and whitespace-aligned or ruled text turned into a table. They also cover an image
 * sized from its transform and the note placed on a page with no text. PdfBuilder.SinglePage maps
 * /F1 to Helvetica and /F2 to Helvetica-Bold, so the font name in each content string decides
 * whether text is bold.
 */
using Rpdf.Core.Model;
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class LayoutAnalyzerTests
{
    /// <summary>
    /// Runs are joined with no separator, so any space between merged lines has to come from the
    /// analyzer itself.
    /// </summary>
    private static string Text(ParagraphBlock p) => string.Concat(p.Runs.Select(r => r.Text));

    /// <summary>
    /// Only the first page's blocks are returned; tests that need document fields or extracted
    /// lines run the parse steps themselves.
    /// </summary>
    private static List<DocBlock> Blocks(string content) =>
        PdfLayoutAnalyzer.Analyze(PdfDocumentParser.Parse(PdfBuilder.SinglePage(content))).Pages[0].Blocks;

    [Fact]
    public void Analyze_BuildsHeadingParagraphAndImageInReadingOrder()
    {
        var document = PdfLayoutAnalyzer.Analyze(PdfDocumentParser.Parse(PdfBuilder.SinglePage(
            "BT /F1 20 Tf 72 740 Td (Quarterly Report) Tj ET " +
            "BT /F1 10 Tf 72 700 Td (Revenue grew in every region) Tj 0 -12 Td (and costs fell) Tj ET " +
            "q 200 0 0 100 72 500 cm /Im1 Do Q",
            extraResources: "/XObject << /Im1 6 0 R >>",
            extraObjects: PdfBuilder.Stream("/Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8", "\0\0\0\0"))));

        // Neither title nor author is set in the file, so these are the values the analyzer fills
        // in.
        Assert.Equal(("PDF 文档", "Rpdf"), (document.Title, document.Author));
        var page = Assert.Single(document.Pages);
        // The size comes from the default 612 by 792 MediaBox that SinglePage writes.
        Assert.Equal((1, 612.0, 792.0), (page.PageNumber, page.WidthPt, page.HeightPt));
        Assert.Equal(3, page.Blocks.Count);
        var title = Assert.IsType<ParagraphBlock>(page.Blocks[0]);
        Assert.Equal((ParagraphRole.Heading1, "Quarterly Report"), (title.Role, Text(title)));
        var body = Assert.IsType<ParagraphBlock>(page.Blocks[1]);
        // The lines at y 700 and 688 merge into one paragraph with a single space between them,
        // and the run keeps the 10pt size.
        Assert.Equal((ParagraphRole.Normal, "Revenue grew in every region and costs fell"), (body.Role, Text(body)));
        Assert.Equal(10, body.Runs[0].FontSizePt);
        var image = Assert.IsType<ImageBlock>(page.Blocks[2]);
        Assert.Equal((200.0, 100.0, 2, DocAlignment.Center), (image.WidthPt, image.HeightPt, image.PixelWidth, image.Alignment));
    }

    [Fact]
    public void Analyze_HeadingRolesAndHardBreaks()
    {
        // Both headings are bold (/F2): the 13pt one ranks as Heading2 and the 10pt one as
        // Heading3, while the regular 10pt lines stay Normal. The first body line ends in a
        // period, so it stays a paragraph of its own, while the next two lines join.
        var blocks = Blocks(
            "BT /F2 13 Tf 72 740 Td (Outlook) Tj ET " +
            "BT /F2 10 Tf 72 700 Td (Notes) Tj ET " +
            "BT /F1 10 Tf 72 680 Td (The first point ends here.) Tj 0 -12 Td (The second point follows it) Tj " +
            "0 -12 Td (and carries on) Tj ET").Cast<ParagraphBlock>().ToList();

        Assert.Equal(
            new[] { (ParagraphRole.Heading2, "Outlook"), (ParagraphRole.Heading3, "Notes"),
                    (ParagraphRole.Normal, "The first point ends here."), (ParagraphRole.Normal, "The second point follows it and carries on") },
            blocks.Select(b => (b.Role, Text(b))));
    }

    [Fact]
    public void Analyze_WhitespaceAlignedColumnsBecomeTable()
    {
        // Each row places two words 200pt apart on one baseline, with rows 14pt apart and no rules
        // drawn.
        var blocks = Blocks(
            "BT /F1 10 Tf 72 700 Td (Name) Tj 200 0 Td (Score) Tj ET " +
            "BT /F1 10 Tf 72 686 Td (Wang) Tj 200 0 Td (91) Tj ET " +
            "BT /F1 10 Tf 72 672 Td (Zhao) Tj 200 0 Td (87) Tj ET");

        var table = Assert.IsType<TableBlock>(Assert.Single(blocks));
        Assert.Equal(3, table.Rows.Count);
        // The first row is marked as the header.
        Assert.True(table.Rows[0].IsHeader);
        Assert.Equal(new[] { "Wang", "91" }, table.Rows[1].Cells.Select(c => Text(c.Paragraphs[0])));
        // The first column's width equals the 200pt Td offset between the two words of a row.
        Assert.Equal(new[] { 200.0, 100.0 }, table.ColumnWidthsPt);
    }

    [Fact]
    public void Analyze_RuledGridDrawnWithMoveAndLineBecomesTable()
    {
        // The grid has horizontal rules at y 735, 715, 695 and 675 and vertical rules at x 70, 235
        // and 400. That makes two columns of 235-70 = 165 and 400-235 = 165 points, which the
        // column-width check below expects.
        var parser = PdfDocumentParser.Parse(PdfBuilder.SinglePage(
            "0.5 w 70 735 m 400 735 l S 70 715 m 400 715 l S 70 695 m 400 695 l S 70 675 m 400 675 l S " +
            "70 675 m 70 735 l S 235 675 m 235 735 l S 400 675 m 400 735 l S " +
            "BT /F1 10 Tf 80 720 Td (City) Tj 165 0 Td (Sales) Tj -165 -20 Td (Beijing) Tj 165 0 Td (120) Tj " +
            "-165 -20 Td (Shanghai) Tj 165 0 Td (95) Tj ET"));

        var lines = PdfContentExtractor.ExtractPage(parser, parser.Pages[0]).Lines;
        // Each segment drawn with m, l and S counts as one extracted line: four horizontal and
        // three vertical.
        Assert.Equal((4, 3), (lines.Count(l => l.IsHorizontal), lines.Count(l => l.IsVertical)));

        var table = Assert.IsType<TableBlock>(Assert.Single(PdfLayoutAnalyzer.Analyze(parser).Pages[0].Blocks));
        Assert.Equal(new[] { 165.0, 165.0 }, table.ColumnWidthsPt);
        Assert.Equal(new[] { "City|Sales", "Beijing|120", "Shanghai|95" },
            table.Rows.Select(r => string.Join("|", r.Cells.Select(c => Text(c.Paragraphs[0])))));
    }

    [Fact]
    public void Analyze_EmptyPageGetsNote()
    {
        // An empty content stream still yields exactly one paragraph, holding a fixed note.
        var note = Assert.IsType<ParagraphBlock>(Assert.Single(Blocks("")));
        Assert.Equal("（本页暂无可提取的文本内容，可能为纯扫描图像页）", Text(note));
    }
}

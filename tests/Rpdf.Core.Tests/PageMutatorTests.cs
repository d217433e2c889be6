/*
 * Runs PdfPageMutator.DeleteAndRotatePages on PDFs built in code and parses its output to check
 * the result. The checks cover removed pages and their content, rotation applied to kept pages,
 * and attributes inherited from the page tree or kept in the info dictionary. They also check that
 * link destinations end up pointing at pages that still exist. Page indexes passed to the mutator
 * are 0-based.
 */
using Rpdf.Core.Pdf;

namespace Rpdf.Core.Tests;

public sealed class PageMutatorTests
{
    /// <summary>
    /// MediaBox and fonts sit on the Pages node, so kept pages must still inherit them after the
    /// rewrite. The third page already has /Rotate 90 and draws both content streams. The trailer
    /// points /Info at object 9.
    /// </summary>
    private static readonly byte[] ThreePages = PdfBuilder.Build("/Info 9 0 R",
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 /Resources << /Font << /F1 8 0 R >> >> /MediaBox [0 0 300 300] >>",
        "<< /Type /Page /Parent 2 0 R /Contents 6 0 R >>",
        "<< /Type /Page /Parent 2 0 R /Contents 7 0 R >>",
        "<< /Type /Page /Parent 2 0 R /Contents [6 0 R 7 0 R] /Rotate 90 >>",
        PdfBuilder.Stream("", "BT /F1 12 Tf 10 200 Td (One) Tj ET"),
        PdfBuilder.Stream("", "BT /F1 12 Tf 10 100 Td (Two) Tj ET"),
        PdfBuilder.HelveticaFont,
        "<< /Title (Kept) >>");

    [Fact]
    public void DeleteAndRotatePages_RewritesRemainingPages()
    {
        // Deletes index 1 and gives indexes 0 and 2 the rotations -90 and 0.
        var output = PdfPageMutator.DeleteAndRotatePages(ThreePages, new HashSet<int> { 1 },
            new Dictionary<int, int> { [0] = -90, [2] = 0 });

        var parser = PdfDocumentParser.Parse(output);
        Assert.Equal("Kept", parser.Title);
        Assert.Equal(2, parser.Pages.Count);
        // The rotations replace the old values rather than adding to them: -90 becomes 270, and 0
        // replaces the third page's 90.
        Assert.Equal(new[] { 270, 0 }, parser.Pages.Select(p => p.Rotate));
        // The last kept page still gets the MediaBox from the Pages node.
        Assert.Equal(new[] { 0.0, 0, 300, 300 }, parser.Pages[1].MediaBox);
        Assert.Equal(new[] { "One" }, PdfContentExtractor.ExtractPage(parser, parser.Pages[0]).TextSpans.Select(s => s.Text));
        // The former third page still draws both shared streams, in array order.
        Assert.Equal(new[] { "One", "Two" }, PdfContentExtractor.ExtractPage(parser, parser.Pages[1]).TextSpans.Select(s => s.Text));
    }

    [Fact]
    public void DeleteAndRotatePages_RefusesToDeleteEveryPage()
    {
        // Deleting all three indexes throws instead of producing a document with no pages.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            PdfPageMutator.DeleteAndRotatePages(ThreePages, new HashSet<int> { 0, 1, 2 }));
        Assert.Contains("至少需要保留 1 页", ex.Message);
    }

    [Fact]
    public void DeleteAndRotatePages_LinksPointAtKeptPagesAndDeletedPagesStayOut()
    {
        // Page 1 links forward to page 3, page 3 links back to page 2, which is deleted.
        var pdf = PdfBuilder.Build("",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 /MediaBox [0 0 300 300] >>",
            "<< /Type /Page /Parent 2 0 R /Annots [<< /Subtype /Link /Dest [5 0 R /Fit] >>] >>",
            "<< /Type /Page /Parent 2 0 R /Contents 6 0 R >>",
            "<< /Type /Page /Parent 2 0 R /Annots [<< /Subtype /Link /Dest [4 0 R /Fit] >>] >>",
            PdfBuilder.Stream("", "BT (Deleted) Tj ET"));

        var output = PdfPageMutator.DeleteAndRotatePages(pdf, new HashSet<int> { 1 });

        // The deleted page's content stream is gone from the raw bytes, not just unreferenced.
        Assert.DoesNotContain("Deleted", System.Text.Encoding.Latin1.GetString(output));
        // The word boundary stops /Type /Pages from counting, so exactly two page dictionaries
        // remain.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Count(System.Text.Encoding.Latin1.GetString(output), @"/Type /Page\b"));
        var parser = PdfDocumentParser.Parse(output);
        // Target takes the first element of /Dest in the first link annotation on the given page.
        PdfObject Target(int page) => ((PdfArray)((PdfDict)((PdfArray)parser.Pages[page].Dict.Get("Annots")!)[0]).Get("Dest")!)[0];
        // The forward link to the old third page now refers to the same object as the new second
        // page.
        Assert.Equal(parser.Pages[1].PageRef, Target(0));
        // The link to the deleted page no longer resolves to an object.
        Assert.True(parser.Resolve(Target(1)) is null or PdfNull);
    }
}

/*
 * Command-line sample that runs the library end to end on one PDF. It parses the bytes, prints the
 * document info, turns the pages into an editable document and lists each block. It then writes
 * that document back out as a new PDF.
 */
using Rpdf.Core.Model;
using Rpdf.Core.Pdf;

namespace Rpdf.Example;

/// <summary>
/// Opens the PDF the shell passes as "%1", prints what layout analysis finds on each page, and
/// writes the re-typeset copy beside it as NAME.rpdf.pdf.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Exit code 2 means no argument or a missing file; 0 means the copy was written.
        if (args.Length == 0 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("用法: Rpdf <文件.pdf>");
            return 2;
        }

        string path = Path.GetFullPath(args[0]);
        var parser = PdfDocumentParser.Parse(File.ReadAllBytes(path));
        Console.WriteLine($"标题: {parser.Title}");
        Console.WriteLine($"作者: {parser.Author}");
        Console.WriteLine($"页数: {parser.Pages.Count}");

        var document = PdfLayoutAnalyzer.Analyze(parser);
        foreach (var page in document.Pages)
        {
            Console.WriteLine($"--- 第 {page.PageNumber} 页 ({page.WidthPt:0.##} x {page.HeightPt:0.##} pt)");
            foreach (var block in page.Blocks)
            {
                switch (block)
                {
                    case ParagraphBlock paragraph:
                        Console.WriteLine($"[{paragraph.Role}] {TextOf(paragraph)}");
                        break;
                    case TableBlock table:
                        Console.WriteLine($"[表格 {table.Rows.Count} x {table.ColumnWidthsPt.Count}]");
                        foreach (var row in table.Rows)
                            Console.WriteLine("  | " + string.Join(" | ", row.Cells.Select(c => string.Concat(c.Paragraphs.Select(TextOf)))));
                        break;
                    case ImageBlock image:
                        Console.WriteLine($"[图片 {image.MimeType} {image.PixelWidth}x{image.PixelHeight} px, {image.WidthPt:0.##} x {image.HeightPt:0.##} pt]");
                        break;
                }
            }
        }

        // ChangeExtension replaces only the last extension, so report.pdf becomes report.rpdf.pdf;
        // an existing file of that name is overwritten.
        string outPath = Path.ChangeExtension(path, ".rpdf.pdf");
        File.WriteAllBytes(outPath, PdfWriter.WriteToBytes(document));
        Console.WriteLine($"已写出: {outPath}");
        return 0;
    }

    private static string TextOf(ParagraphBlock paragraph) => string.Concat(paragraph.Runs.Select(r => r.Text));
}

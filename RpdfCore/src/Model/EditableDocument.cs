namespace Rpdf.Core.Model;

public enum ParagraphRole
{
    Normal,
    Heading1,
    Heading2,
    Heading3
}

public enum DocAlignment
{
    Left,
    Center,
    Right
}

/// <summary>
/// The editable form of a PDF: what layout analysis produces and what the writer typesets again.
/// </summary>
public sealed class EditableDocument
{
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public List<EditablePage> Pages { get; } = new();
}

/// <summary>
/// Sizes are in points; the defaults are an A4 page, as elsewhere.
/// </summary>
public sealed class EditablePage
{
    public int PageNumber { get; set; }
    public double WidthPt { get; set; } = 595.28;
    public double HeightPt { get; set; } = 841.89;
    /// <summary>
    /// Blocks in reading order, top to bottom.
    /// </summary>
    public List<DocBlock> Blocks { get; } = new();
}

/// <summary>Base of paragraphs, tables and images on a page.</summary>
public abstract class DocBlock
{
}

public sealed class TextRun
{
    public string Text { get; set; } = string.Empty;
    public string FontName { get; set; } = "等线";
    public double FontSizePt { get; set; } = 11;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    /// <summary>
    /// Packed as 0xRRGGBB, like the extracted spans.
    /// </summary>
    public uint ColorRgb { get; set; } = 0x2B2A28u;
}

public sealed class ParagraphBlock : DocBlock
{
    public ParagraphRole Role { get; set; }
    public DocAlignment Alignment { get; set; }
    public double SpaceBeforePt { get; set; }
    public double SpaceAfterPt { get; set; }
    /// <summary>
    /// Line pitch as a multiple of the largest font size on the line; the writer clamps it to
    /// 1.05–2.0, and 1.25 is the step it uses in table cells.
    /// </summary>
    public double LineHeightMultiplier { get; set; } = 1.25;
    public List<TextRun> Runs { get; } = new();

    /// <summary>
    /// A paragraph holding the whole text as a single run.
    /// </summary>
    public static ParagraphBlock FromText(string text, ParagraphRole role, double sizePt, bool bold,
        DocAlignment alignment, uint colorRgb, string fontName)
    {
        var paragraph = new ParagraphBlock { Role = role, Alignment = alignment };
        paragraph.Runs.Add(new TextRun
        {
            Text = text,
            FontName = fontName,
            FontSizePt = sizePt,
            Bold = bold,
            ColorRgb = colorRgb
        });
        return paragraph;
    }
}

/// <summary>
/// PNG or JPEG bytes; a size of 4 pt or less lets the writer size the image from its pixels.
/// </summary>
public sealed class ImageBlock : DocBlock
{
    public byte[] ImageBytes { get; set; } = Array.Empty<byte>();
    public string MimeType { get; set; } = "image/png";
    public double WidthPt { get; set; }
    public double HeightPt { get; set; }
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public DocAlignment Alignment { get; set; }
}

public sealed class TableBlock : DocBlock
{
    public List<double> ColumnWidthsPt { get; } = new();
    public List<TableRowData> Rows { get; } = new();
}

public sealed class TableRowData
{
    public bool IsHeader { get; set; }
    public List<TableCellData> Cells { get; } = new();
}

public sealed class TableCellData
{
    public List<ParagraphBlock> Paragraphs { get; } = new();
    /// <summary>
    /// Null leaves the cell unfilled, except header cells, which the writer fills with a default.
    /// </summary>
    public uint? BackgroundRgb { get; set; }
}

namespace Rpdf.Core.Pdf;

/// <summary>Lightweight page node after resolving inherited attributes (MediaBox, Resources, …).</summary>
public sealed class PdfPageNode
{
    public int PageNumber { get; init; }
    public PdfRef PageRef { get; init; } = new(0, 0);
    public PdfDict Dict { get; init; } = new();
    /// <summary>
    /// Defaults are an A4 box in points for nodes that give no box.
    /// </summary>
    public double[] MediaBox { get; init; } = [0, 0, 595.28, 841.89];
    public double[] CropBox { get; init; } = [0, 0, 595.28, 841.89];
    public int Rotate { get; init; }
    public PdfDict Resources { get; init; } = new();
}

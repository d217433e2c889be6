/*
 * Describes one print job's settings and named paper sizes. Each paper size is stored in
 * millimetres, and its DIP values are recomputed through PrintLayoutEngine.MmToDip on every read.
 */
namespace Rpdf.Core.Printing;

public sealed record PaperPreset(string Code, string DisplayName, double ShortSideMm, double LongSideMm)
{
    public double ShortSideDip => PrintLayoutEngine.MmToDip(ShortSideMm);
    public double LongSideDip => PrintLayoutEngine.MmToDip(LongSideMm);
}

public sealed class PrintJobOptions
{
    public string PrinterName { get; set; } = string.Empty;
    public string PaperCode { get; set; } = "A4";
    public PrintOrientationMode Orientation { get; set; }
    /// <summary>
    /// Copies defaults to 1, but the setter accepts any int, including zero or negative values.
    /// </summary>
    public int Copies { get; set; } = 1;
    public PrintDuplexMode Duplex { get; set; }
    public PrintScaleMode ScaleMode { get; set; }
    public PrintParityFilter ParityFilter { get; set; }
    public string RangeMode { get; set; } = "All";
    public string CustomRangeText { get; set; } = string.Empty;
}

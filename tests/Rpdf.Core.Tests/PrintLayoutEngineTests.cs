/*
 * Checks PrintLayoutEngine's paper presets, the placement of a page given in points onto a sheet
 * measured in DIPs (96 per inch), and the page-range resolver. The resolver turns 1-based range
 * text into sorted 0-based page indexes and then applies an odd or even filter.
 */
using Rpdf.Core.Printing;

namespace Rpdf.Core.Tests;

public sealed class PrintLayoutEngineTests
{
    [Fact]
    public void PrintJob_PlacesPagesAndResolvesRange()
    {
        // Orientation, scale mode and parity filter keep the defaults of PrintJobOptions.
        var options = new PrintJobOptions { PaperCode = "a5", RangeMode = "Custom", CustomRangeText = "2-3" };
        var preset = PrintLayoutEngine.GetPreset(options.PaperCode);

        var placement = PrintLayoutEngine.CalculatePlacement(595, 842, preset, options.Orientation, options.ScaleMode);
        // With 5 pages, the 1-based range "2-3" resolves to indexes 1 and 2.
        var pages = PrintLayoutEngine.ResolveTargetPages(5, 0, options.RangeMode, options.CustomRangeText, options.ParityFilter);

        // The lowercase "a5" still finds the A5 preset.
        Assert.Equal(("A5", 148.0, 210.0), (preset.Code, placement.SheetWidthMm, placement.SheetHeightMm));
        // With the default options there is no margin, and the content is as wide as the sheet.
        Assert.Equal(0, placement.MarginDip);
        Assert.Equal(placement.SheetWidthDip, placement.ContentWidthDip, 6);
        Assert.Equal(new[] { 1, 2 }, pages);
    }

    [Fact]
    public void CalculatePlacement_FitPageKeepsMarginsAndActualSizeCentresAtFullScale()
    {
        var a4 = PrintLayoutEngine.GetPreset("A4");

        var fit = PrintLayoutEngine.CalculatePlacement(595, 842, a4, PrintOrientationMode.Portrait, PrintScaleMode.FitPage);
        // An 8 mm margin in DIPs: 8 × 96 / 25.4 ≈ 30.24.
        double margin = 8 * 96 / 25.4;
        Assert.Equal(margin, fit.MarginDip, 6);
        // The fit scale is the short side minus both margins, divided by the page width in DIPs
        // (595pt = 793.33 DIP).
        Assert.Equal((a4.ShortSideDip - 2 * margin) / (595 * 96 / 72.0), fit.ScaleRatio, 6);
        Assert.Equal(margin, fit.ContentX, 6);

        // A landscape A4 sheet is 297 by 210 mm. At actual size the 842pt page is 1122.67 DIPs
        // wide and is centred with no margin.
        var actual = PrintLayoutEngine.CalculatePlacement(842, 595, a4, PrintOrientationMode.Landscape, PrintScaleMode.ActualSize);
        Assert.Equal((297.0, 210.0, 1.0, 0.0), (actual.SheetWidthMm, actual.SheetHeightMm, actual.ScaleRatio, actual.MarginDip));
        Assert.Equal((a4.LongSideDip - 842 * 96 / 72.0) / 2, actual.ContentX, 6);
        Assert.Equal(842 * 96 / 72.0, actual.ContentWidthDip, 6);
    }

    [Fact]
    public void ResolveTargetPages_CustomRangesAndParity()
    {
        // Full-width and ASCII commas, semicolons and spaces all separate items. "5-4" is reversed
        // to pages 4–5, 12 lies past the 10 pages and is dropped, and -3 and x add nothing. "9-20"
        // is clipped to pages 9–10, which gives indexes 0, 2, 3, 4, 8 and 9.
        Assert.Equal(new[] { 0, 2, 3, 4, 8, 9 },
            PrintLayoutEngine.ResolveTargetPages(10, 0, "Custom", "1，3；5-4 ,12, -3 9-20 x", PrintParityFilter.All));
        // OddOnly keeps pages 1, 3 and 5, which are indexes 0, 2 and 4, so parity follows the
        // 1-based page number.
        Assert.Equal(new[] { 0, 2, 4 }, PrintLayoutEngine.ResolveTargetPages(6, 0, "All", "", PrintParityFilter.OddOnly));
        // The mode name matches without regard to case. "5-2" becomes pages 2–5, and EvenOnly
        // keeps pages 2 and 4.
        Assert.Equal(new[] { 1, 3 }, PrintLayoutEngine.ResolveTargetPages(10, 0, "custom", "5-2", PrintParityFilter.EvenOnly));
        // Current index 9 is past the last of 6 pages, so it is clamped to index 5.
        Assert.Equal(new[] { 5 }, PrintLayoutEngine.ResolveTargetPages(6, 9, "Current", "", PrintParityFilter.All));
        Assert.Empty(PrintLayoutEngine.ResolveTargetPages(0, 0, "All", "", PrintParityFilter.All));
    }
}

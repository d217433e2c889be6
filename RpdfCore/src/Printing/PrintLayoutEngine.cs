/*
 * Computes print layout: picks a paper preset, places a source page on a sheet, and turns a
 * page-range choice into zero-based page indices. CalculatePlacement converts source points and
 * sheet millimetres into DIPs at 96 per inch, scales to fit unless printing at actual size, and
 * centres the result. ResolveTargetPages stands alone and shares no state with the layout methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rpdf.Core.Printing;

public sealed record PrintSheetPlacement(
    double SheetWidthMm,
    double SheetHeightMm,
    double SheetWidthDip,
    double SheetHeightDip,
    double MarginDip,
    double ContentX,
    double ContentY,
    double ContentWidthDip,
    double ContentHeightDip,
    double ScaleRatio);

public static class PrintLayoutEngine
{
    /// <summary>
    /// The first entry is the fallback that GetPreset returns.
    /// </summary>
    public static IReadOnlyList<PaperPreset> StandardPresets { get; } =
    [
        new PaperPreset("A4", "A4", 210.0, 297.0),
        new PaperPreset("A3", "A3", 297.0, 420.0),
        new PaperPreset("A5", "A5", 148.0, 210.0),
        new PaperPreset("B5", "B5", 182.0, 257.0),
        new PaperPreset("B4", "B4", 257.0, 364.0),
        new PaperPreset("Letter", "Letter", 215.9, 279.4),
        new PaperPreset("Legal", "Legal", 215.9, 355.6),
        new PaperPreset("PRC16K", "16开", 184.0, 260.0)
    ];

    /// <summary>
    /// Matches codes case-insensitively; a null, blank or unknown code yields the first preset, A4.
    /// </summary>
    public static PaperPreset GetPreset(string code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            foreach (var p in StandardPresets)
            {
                if (string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
        }
        return StandardPresets[0];
    }

    /// <summary>
    /// 96 DIPs per inch over 25.4 mm per inch, so 210 mm gives about 793.7 DIP.
    /// </summary>
    public static double MmToDip(double mm) => mm * 96.0 / 25.4;
    /// <summary>
    /// 72 points per inch, so 595 pt gives about 793.3 DIP.
    /// </summary>
    public static double PtToDip(double pt) => pt * 96.0 / 72.0;

    public static PrintSheetPlacement CalculatePlacement(
        double srcWidthPt,
        double srcHeightPt,
        PaperPreset preset,
        PrintOrientationMode orientation,
        PrintScaleMode scaleMode,
        double marginMm = 8.0)
    {
        // Clamping to at least 1 pt keeps the fit ratios below finite and positive.
        var w = Math.Max(1.0, srcWidthPt);
        var h = Math.Max(1.0, srcHeightPt);
        var cw = PtToDip(w);
        var ch = PtToDip(h);

        bool landscape = orientation == PrintOrientationMode.Landscape;
        // Landscape puts the long side across the sheet.
        var sheetWMm = landscape ? preset.LongSideMm : preset.ShortSideMm;
        var sheetHMm = landscape ? preset.ShortSideMm : preset.LongSideMm;

        var sheetWDip = MmToDip(sheetWMm);
        var sheetHDip = MmToDip(sheetHMm);
        
        // Margins are reserved only in FitPage; other modes fit or place against the full sheet.
        var marginDip = scaleMode == PrintScaleMode.FitPage ? MmToDip(Math.Max(0.0, marginMm)) : 0.0;
        // The 16 DIP floor keeps the usable area positive even when margins exceed the sheet.
        var maxW = Math.Max(16.0, sheetWDip - marginDip * 2.0);
        var maxH = Math.Max(16.0, sheetHDip - marginDip * 2.0);

        // Any mode other than ActualSize scales to fit, up or down. Example: a 595×842 pt A4 page
        // fitted to portrait A4 with 8 mm margins gives a scale of about 0.924.
        double scale = scaleMode == PrintScaleMode.ActualSize ? 1.0 : Math.Min(maxW / cw, maxH / ch);
        var drawW = cw * scale;
        var drawH = ch * scale;

        // Content is centred; at actual size a page larger than the sheet gets negative offsets
        // and overhangs evenly on both sides.
        var x = (sheetWDip - drawW) * 0.5;
        var y = (sheetHDip - drawH) * 0.5;

        return new PrintSheetPlacement(
            sheetWMm, sheetHMm, sheetWDip, sheetHDip, marginDip,
            x, y, drawW, drawH, scale);
    }

    /// <summary>
    /// Returns zero-based indices; rangeMode "Current" or "Custom" is matched case-insensitively,
    /// and any other value selects every page.
    /// </summary>
    public static List<int> ResolveTargetPages(
        int totalPages,
        int currentZeroBasedPage,
        string rangeMode,
        string customRangeText,
        PrintParityFilter parity)
    {
        if (totalPages <= 0) return new List<int>();

        var list = new List<int>();
        if (string.Equals(rangeMode, "Current", StringComparison.OrdinalIgnoreCase))
        {
            // An out-of-range current page is clamped to the first or last page.
            list.Add(Math.Clamp(currentZeroBasedPage, 0, totalPages - 1));
        }
        else if (string.Equals(rangeMode, "Custom", StringComparison.OrdinalIgnoreCase))
        {
            var seen = new HashSet<int>();
            // Tokens split on ASCII and full-width commas and semicolons and on spaces, so "1-3，5"
            // yields two tokens.
            var parts = (customRangeText ?? string.Empty).Split(new[] { ',', '，', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                var token = raw.Trim();
                int dash = token.IndexOf('-');
                // Requiring the dash after the first character sends "-3" to the single-number
                // branch, where it fails the bounds check; "3-" fails to parse and is skipped.
                if (dash > 0)
                {
                    if (int.TryParse(token[..dash].Trim(), out int start) &&
                        int.TryParse(token[(dash + 1)..].Trim(), out int end))
                    {
                        // Reversed ranges are swapped and then clamped, so in a 5-page document
                        // "8-3" becomes pages 3 to 5, indices 2 to 4; single numbers out of range
                        // are dropped instead.
                        if (start > end) (start, end) = (end, start);
                        start = Math.Clamp(start, 1, totalPages);
                        end = Math.Clamp(end, 1, totalPages);
                        for (int p = start; p <= end; p++)
                        {
                            // The shared set drops pages repeated across overlapping tokens such
                            // as "1-3,2".
                            if (seen.Add(p - 1)) list.Add(p - 1);
                        }
                    }
                }
                else if (int.TryParse(token, out int pageNum))
                {
                    if (pageNum >= 1 && pageNum <= totalPages)
                    {
                        var idx = pageNum - 1;
                        if (seen.Add(idx)) list.Add(idx);
                    }
                }
            }
            // Sorting makes output ascending whatever order the tokens were given in.
            list.Sort();
        }
        else
        {
            for (int i = 0; i < totalPages; i++)
                list.Add(i);
        }

        // Parity is judged on one-based page numbers, so index 0 (page 1) counts as odd.
        if (parity == PrintParityFilter.OddOnly)
            list.RemoveAll(idx => ((idx + 1) % 2) == 0);
        else if (parity == PrintParityFilter.EvenOnly)
            list.RemoveAll(idx => ((idx + 1) % 2) != 0);

        return list;
    }
}

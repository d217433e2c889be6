/*
 * Plain data holders for one page's extracted content: text spans with position, font and style,
 * line segments that classify themselves as horizontal or vertical, and images carrying both
 * placed size and pixel size plus encoded bytes. PageExtractResult bundles them with the page
 * number and page size, and its three lists are get-only, so callers fill them in place.
 */
using System;
using System.Collections.Generic;

namespace Rpdf.Core.Pdf;

public sealed class ExtractedTextSpan
{
    public string Text { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double FontSize { get; set; }
    public string FontName { get; set; } = "等线";
    public uint ColorRgb { get; set; } = 0x2B2A28u;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public int Order { get; set; }
}

public sealed class ExtractedLine
{
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    /// <summary>
    /// Tolerant test: endpoints may differ in Y by up to 1.5 and the X span must be at least 8, in
    /// either direction, so short or slanted segments are neither horizontal nor vertical.
    /// </summary>
    public bool IsHorizontal => Math.Abs(Y1 - Y2) <= 1.5 && Math.Abs(X2 - X1) >= 8.0;
    /// <summary>
    /// The vertical span threshold is 6, lower than the horizontal 8.
    /// </summary>
    public bool IsVertical => Math.Abs(X1 - X2) <= 1.5 && Math.Abs(Y2 - Y1) >= 6.0;
}

public sealed class ExtractedImage
{
    public double X { get; set; }
    public double Y { get; set; }
    public double WidthPt { get; set; }
    public double HeightPt { get; set; }
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public byte[] ImageBytes { get; set; } = Array.Empty<byte>();
    public string MimeType { get; set; } = "image/png";
}

public sealed class PageExtractResult
{
    public int PageNumber { get; init; }
    public double WidthPt { get; init; }
    public double HeightPt { get; init; }
    public List<ExtractedTextSpan> TextSpans { get; } = new();
    public List<ExtractedLine> Lines { get; } = new();
    public List<ExtractedImage> Images { get; } = new();
}

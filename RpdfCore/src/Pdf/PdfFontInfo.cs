/*
 * Holds a font's decoding tables and turns string operand bytes into text plus total advance
 * width. Two-byte fonts read big-endian code pairs; others use one byte per code. In both cases
 * ToUnicode takes priority over the fallbacks.
 */
namespace Rpdf.Core.Pdf;

/// <summary>
/// Simple / composite font metadata and byte decoding using ToUnicode maps and glyph widths.
/// </summary>
public sealed class PdfFontInfo
{
    public string BaseFont { get; init; } = "Helvetica";
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsTwoByte { get; init; }
    public double DefaultWidth { get; set; } = 500;
    public Dictionary<int, string> ToUnicode { get; } = new();
    public Dictionary<int, double> Widths { get; } = new();
    public string[] SingleByteMap { get; } = new string[256];

    /// <summary>
    /// Width sums the Widths entries, using DefaultWidth for codes without one. A two-byte font
    /// with empty tables and bytes 00 41 gives code 65, text "A" and width 500.
    /// </summary>
    public (string Text, double Width) DecodeAndMeasure(byte[] bytes)
    {
        if (bytes.Length == 0) return (string.Empty, 0);
        var sb = new System.Text.StringBuilder(bytes.Length);
        double width = 0;
        if (IsTwoByte)
        {
            for (int i = 0; i + 1 < bytes.Length; i += 2)
            {
                int code = (bytes[i] << 8) | bytes[i + 1];
                if (ToUnicode.TryGetValue(code, out var u))
                    sb.Append(u);
                else if (code is >= 32 and <= 0xFFFF)
                    sb.Append((char)code);
                width += Widths.TryGetValue(code, out var w) ? w : DefaultWidth;
            }
            // A trailing odd byte adds text only through ToUnicode and adds no width.
            if (bytes.Length % 2 == 1)
            {
                int code = bytes[^1];
                if (ToUnicode.TryGetValue(code, out var u))
                    sb.Append(u);
            }
        }
        else
        {
            foreach (var b in bytes)
            {
                if (ToUnicode.TryGetValue(b, out var u)) sb.Append(u);
                else sb.Append(SingleByteMap[b]);
                width += Widths.TryGetValue(b, out var w) ? w : DefaultWidth;
            }
        }
        return (sb.ToString(), width);
    }
}

using System.Text;

namespace Rpdf.Core.Tests;

/// <summary>
/// Builds small PDFs in code: object N is the Nth body given, the xref table is computed, and
/// the trailer names object 1 as Root.
/// </summary>
internal static class PdfBuilder
{
    public const string HelveticaFont = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";
    public const string HelveticaBoldFont = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>";

    public static byte[] Build(string trailerExtra, params string[] bodies)
    {
        var sb = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < bodies.Length; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{bodies[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {bodies.Length + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) sb.Append($"{off:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {bodies.Length + 1} /Root 1 0 R {trailerExtra} >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    /// <summary>Stream object text; data is taken byte for byte (Latin-1).</summary>
    public static string Stream(string entries, string data) =>
        $"<< {entries} /Length {data.Length} >>\nstream\n{data}\nendstream";

    public static string Stream(string entries, byte[] data) => Stream(entries, Encoding.Latin1.GetString(data));

    /// <summary>
    /// One page of the given size drawing content, with Helvetica as /F1, Helvetica-Bold as /F2
    /// and extra objects numbered from 6 on.
    /// </summary>
    public static byte[] SinglePage(string content, double width = 612, double height = 792,
        string extraResources = "", params string[] extraObjects)
    {
        var bodies = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents 4 0 R " +
                $"/Resources << /Font << /F1 5 0 R /F2 {6 + extraObjects.Length} 0 R >> {extraResources} >> >>",
            Stream("", content),
            HelveticaFont
        };
        bodies.AddRange(extraObjects);
        bodies.Add(HelveticaBoldFont);
        return Build("", bodies.ToArray());
    }
}

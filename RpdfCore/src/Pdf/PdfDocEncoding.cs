/*
 * Turns PDF byte strings into .NET text by indexing a 256-entry character table that is built once
 * when the type initializes. Decode is the only public entry point, and it reads the table without
 * changing it.
 */
namespace Rpdf.Core.Pdf;

/// <summary>PDFDocEncoding (PDF 2.0 Annex D) byte→code-unit mapping.</summary>
public static class PdfDocEncoding
{
    private static readonly char[] Table = BuildTable();

    private static char[] BuildTable()
    {
        var t = new char[256];
        // The table starts as an identity map, so any byte that is not overridden below decodes to
        // the code unit with the same value (0x41 stays 0x41). Only the listed slots are replaced.
        for (int i = 0; i < 256; i++) t[i] = (char)i;
        t[0x18] = '\u02D8'; t[0x19] = '\u02C7'; t[0x1A] = '\u02C6'; t[0x1B] = '\u02D9';
        t[0x1C] = '\u02DD'; t[0x1D] = '\u02DB'; t[0x1E] = '\u02DA'; t[0x1F] = '\u02DC';
        t[0x80] = '\u2022'; t[0x81] = '\u2020'; t[0x82] = '\u2021'; t[0x83] = '\u2026';
        t[0x84] = '\u2014'; t[0x85] = '\u2013'; t[0x86] = '\u0192'; t[0x87] = '\u2044';
        t[0x88] = '\u2039'; t[0x89] = '\u203A'; t[0x8A] = '\u2212'; t[0x8B] = '\u2030';
        t[0x8C] = '\u201E'; t[0x8D] = '\u201C'; t[0x8E] = '\u201D'; t[0x8F] = '\u2018';
        t[0x90] = '\u2019'; t[0x91] = '\u201A'; t[0x92] = '\u2122'; t[0x93] = '\uFB01';
        t[0x94] = '\uFB02'; t[0x95] = '\u0141'; t[0x96] = '\u0152'; t[0x97] = '\u0160';
        t[0x98] = '\u0178'; t[0x99] = '\u017D'; t[0x9A] = '\u0131'; t[0x9B] = '\u0142';
        t[0x9C] = '\u0153'; t[0x9D] = '\u0161'; t[0x9E] = '\u017E'; t[0xA0] = '\u20AC';
        return t;
    }

    public static string Decode(byte[] bytes)
    {
        // Each byte yields exactly one char, so the output length equals the input length, and the
        // builder capacity is preset to that. Reading bytes.Length throws on a null array.
        var sb = new System.Text.StringBuilder(bytes.Length);
        foreach (byte b in bytes) sb.Append(Table[b]);
        return sb.ToString();
    }
}

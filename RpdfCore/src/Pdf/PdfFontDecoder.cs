/*
 * Turns a PDF font dictionary into a PdfFontInfo that later text decoding reads: style flags,
 * whether codes are one or two bytes, a 256-entry code-to-text map, glyph widths and a ToUnicode
 * map. BuildFont resolves every entry through the document parser, then fills these in a fixed
 * order. It copies a shared base table (WinAnsi or MacRoman) into the font's map first, so that
 * Differences entries can overwrite single codes. Widths come from either the simple-font Widths
 * array or the descendant CID font's W array. Any ToUnicode stream is parsed last by a small CMap
 * tokenizer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Rpdf.Core.Pdf;

public static class PdfFontDecoder
{
    /// <summary>
    /// Built once when the type is first used and never written afterwards; BuildFont copies their
    /// entries into each font's own SingleByteMap.
    /// </summary>
    private static readonly string[] WinAnsiTable = BuildWinAnsiTable();
    private static readonly string[] MacRomanTable = BuildMacRomanTable();

    public static PdfFontInfo BuildFont(PdfDict fontDict, PdfDocumentParser doc)
    {
        // A missing or non-name BaseFont falls back to "Helvetica"; a missing Subtype becomes
        // empty and so counts as a simple font.
        string baseFont = (doc.Resolve(fontDict.Get("BaseFont")) as PdfName)?.Value ?? "Helvetica";
        string subtype = (doc.Resolve(fontDict.Get("Subtype")) as PdfName)?.Value ?? string.Empty;

        // Style is first guessed from substrings of the base font name, ignoring case, e.g.
        // "Arial-BoldItalicMT" sets both flags; the descriptor checks below can only turn flags
        // on, never off.
        bool bold = baseFont.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || baseFont.Contains("Black", StringComparison.OrdinalIgnoreCase)
            || baseFont.Contains("Heavy", StringComparison.OrdinalIgnoreCase)
            || baseFont.Contains("Semibold", StringComparison.OrdinalIgnoreCase)
            || baseFont.Contains("Dengb", StringComparison.OrdinalIgnoreCase);
        bool italic = baseFont.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || baseFont.Contains("Oblique", StringComparison.OrdinalIgnoreCase);

        if (doc.Resolve(fontDict.Get("FontDescriptor")) is PdfDict fd)
        {
            int flags = (doc.Resolve(fd.Get("Flags")) as PdfInt)?.AsInt(0) ?? 0;
            // 0x40 is the italic bit of the PDF FontDescriptor Flags; a missing or non-integer
            // FontWeight counts as 400, and 600 or more counts as bold.
            if ((flags & 0x40) != 0) italic = true;
            double weight = (doc.Resolve(fd.Get("FontWeight")) as PdfInt)?.AsDouble(0d) ?? 400;
            if (weight >= 600) bold = true;
        }

        // Codes are read as two bytes for Type0 fonts and also for encodings named Identity-H or
        // Identity-V, or containing UTF16, UCS2 or UniGB.
        bool twoByte = subtype == "Type0";
        string? encodingName = null;
        PdfDict? diffsOwner = null;

        // An encoding given as a name is kept by name; an encoding dictionary instead supplies
        // BaseEncoding and Differences below.
        var encObj = doc.Resolve(fontDict.Get("Encoding"));
        if (encObj is PdfName encName) encodingName = encName.Value;
        else if (encObj is PdfDict encDict) diffsOwner = encDict;

        if (encodingName == "Identity-H" || encodingName == "Identity-V" ||
            (encodingName != null && (encodingName.Contains("UTF16") || encodingName.Contains("UCS2") || encodingName.Contains("UniGB"))))
        {
            twoByte = true;
        }

        var info = new PdfFontInfo
        {
            BaseFont = baseFont,
            IsBold = bold,
            IsItalic = italic,
            IsTwoByte = twoByte,
            DefaultWidth = subtype == "Type0" ? 1000 : 500,
        };

        // Only "MacRomanEncoding" selects the Mac table; every other value, including null,
        // Identity-H and StandardEncoding, gets WinAnsi. This copy must come before Differences
        // are applied.
        string? baseEnc = encodingName ?? (doc.Resolve(diffsOwner?.Get("BaseEncoding")) as PdfName)?.Value;
        Array.Copy(baseEnc == "MacRomanEncoding" ? MacRomanTable : WinAnsiTable, info.SingleByteMap, 256);

        if (diffsOwner != null && doc.Resolve(diffsOwner.Get("Differences")) is PdfArray diffs)
        {
            // In Differences an integer sets the current code and each following name fills that
            // code and advances it. For example, [32 /space /exclam 128 /Euro] maps 32 to space,
            // 33 to "!" and 128 to "€". Names that resolve to nothing keep the base entry but
            // still advance the code.
            int code = 0;
            foreach (PdfObject item in diffs.Items)
            {
                var r = doc.Resolve(item);
                if (r is PdfInt i)
                {
                    code = (int)i.Value;
                }
                else if (r is PdfName n && code >= 0 && code < 256)
                {
                    info.SingleByteMap[code] = ResolveGlyphName(n.Value) ?? info.SingleByteMap[code];
                    code++;
                }
            }
        }

        if (subtype == "Type0")
        {
            if (doc.Resolve(fontDict.Get("DescendantFonts")) is PdfArray desc && desc.Count > 0)
            {
                if (doc.Resolve(desc[0]) is PdfDict cidFont)
                {
                    if (doc.Resolve(cidFont.Get("DW")) is PdfInt dw) info.DefaultWidth = dw.AsDouble(1000);
                    // Only the first descendant font is read.
                    ParseCidWidths(cidFont, doc, info.Widths);
                    if (doc.Resolve(cidFont.Get("FontDescriptor")) is PdfDict cidFd)
                    {
                        double weight = (doc.Resolve(cidFd.Get("FontWeight")) as PdfInt)?.AsDouble(0d) ?? 400;
                        if (weight >= 600) info.IsBold = true;
                    }
                }
            }
        }
        else
        {
            // Widths[i] applies to code FirstChar + i; an entry that resolves to null is given
            // 500.
            int firstChar = (doc.Resolve(fontDict.Get("FirstChar")) as PdfInt)?.AsInt(0) ?? 0;
            if (doc.Resolve(fontDict.Get("Widths")) is PdfArray widths)
            {
                for (int i = 0; i < widths.Count; i++)
                {
                    double w = doc.Resolve(widths[i])?.AsDouble(500) ?? 500;
                    info.Widths[firstChar + i] = w;
                }
            }
        }

        // Runs for simple and Type0 fonts alike, after widths, and fills info.ToUnicode.
        if (doc.Resolve(fontDict.Get("ToUnicode")) is PdfStream toUni)
        {
            ParseToUnicodeCMap(doc.DecodeStream(toUni), info.ToUnicode);
        }

        return info;
    }

    /// <summary>
    /// W holds two forms: "c [w1 w2 ...]" gives consecutive CIDs from c, and "cFirst cLast w" gives
    /// one width over a range. For example, [1 [500 600] 10 12 250] sets 1→500, 2→600 and
    /// 10–12→250. A start that is not an integer is skipped one token at a time.
    /// </summary>
    private static void ParseCidWidths(PdfDict cidFont, PdfDocumentParser doc, Dictionary<int, double> widths)
    {
        if (doc.Resolve(cidFont.Get("W")) is not PdfArray w) return;

        int i = 0;
        while (i + 1 < w.Count)
        {
            int cidStart = (doc.Resolve(w[i]) as PdfInt)?.AsInt(0) ?? -1;
            if (cidStart < 0) { i++; continue; }
            PdfObject second = doc.Resolve(w[i + 1]);
            if (second is PdfArray list)
            {
                for (int k = 0; k < list.Count; k++)
                {
                    double width = doc.Resolve(list[k])?.AsDouble(1000) ?? 1000;
                    widths[cidStart + k] = width;
                }
                i += 2;
            }
            else
            {
                // A trailing range missing its width ends parsing.
                if (i + 2 >= w.Count) break;
                int cidEnd = second != null ? second.AsInt(0) : cidStart;
                double width = doc.Resolve(w[i + 2])?.AsDouble(1000) ?? 1000;
                // If cLast is below cFirst nothing is written; at most 65536 CIDs are filled per
                // range.
                for (int cid = cidStart; cid <= cidEnd && cid - cidStart < 65536; cid++)
                    widths[cid] = width;
                i += 3;
            }
        }
    }

    /// <summary>
    /// Reads the bytes as Latin-1 so each byte becomes exactly one char, then scans the tokens for
    /// bfchar and bfrange sections and ignores all other operators. A later mapping for the same
    /// code overwrites an earlier one.
    /// </summary>
    public static void ParseToUnicodeCMap(byte[] cmapBytes, Dictionary<int, string> map)
    {
        string text = Encoding.Latin1.GetString(cmapBytes);
        var tokens = TokenizeCMap(text);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] == "beginbfchar")
            {
                i++;
                // Tokens are taken in source/destination pairs; a pair that fails to parse is
                // skipped and both tokens are still used up.
                while (i + 1 < tokens.Count && tokens[i] != "endbfchar")
                {
                    string src = tokens[i++];
                    string dst = tokens[i++];
                    if (TryParseHexCode(src, out int code) && TryDecodeUtf16Hex(dst, out string value))
                        map[code] = value;
                }
            }
            else if (tokens[i] == "beginbfrange")
            {
                i++;
                while (i + 2 < tokens.Count && tokens[i] != "endbfrange")
                {
                    string start = tokens[i++];
                    string end = tokens[i++];
                    // Bad start or end codes drop just that range; its destination, one token or an
                    // array, is skipped too, and the loop goes on at the next range.
                    if (!TryParseHexCode(start, out int startCode) || !TryParseHexCode(end, out int endCode))
                    {
                        if (i < tokens.Count && tokens[i] == "[")
                            while (i < tokens.Count && tokens[i] != "]") i++;
                        i++;
                        continue;
                    }
                    // In the array form, each destination string goes to the next code from
                    // startCode; destinations past endCode are still read but not stored.
                    if (i < tokens.Count && tokens[i] == "[")
                    {
                        i++;
                        int code = startCode;
                        while (i < tokens.Count && tokens[i] != "]")
                        {
                            string dst = tokens[i++];
                            if (code <= endCode && TryDecodeUtf16Hex(dst, out string value))
                                map[code] = value;
                            code++;
                        }
                        if (i < tokens.Count && tokens[i] == "]") i++;
                    }
                    else if (i < tokens.Count)
                    {
                        // In the single-destination form the destination is read as a number and
                        // offset per code. For example, <20> <22> <0041> maps 0x20, 0x21 and 0x22
                        // to "A", "B" and "C". Clamp keeps the result within 0..0x10FFFF.
                        string dst = tokens[i++];
                        if (TryParseHexCode(dst, out int destStart))
                        {
                            for (int code = startCode; code <= endCode && code - startCode < 65536; code++)
                            {
                                int unicode = destStart + (code - startCode);
                                map[code] = char.ConvertFromUtf32(Math.Clamp(unicode, 0, 0x10FFFF));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps each hex string together with its angle brackets as one token and makes "[" and "]"
    /// separate tokens. It drops "&lt;&lt;", "&gt;" and % comments up to the line end, so
    /// dictionary delimiters disappear. Any other run of non-delimiter characters (names, numbers,
    /// operators) becomes one token. An unterminated "&lt;" stops tokenizing.
    /// </summary>
    private static List<string> TokenizeCMap(string text)
    {
        var tokens = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '%') { while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++; continue; }
            if (c == '<')
            {
                if (i + 1 < text.Length && text[i + 1] == '<') { i += 2; continue; }
                int end = text.IndexOf('>', i + 1);
                if (end < 0) break;
                tokens.Add(text.Substring(i, end - i + 1));
                i = end + 1;
                continue;
            }
            if (c == '>') { i++; continue; }
            if (c == '[') { tokens.Add("["); i++; continue; }
            if (c == ']') { tokens.Add("]"); i++; continue; }
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '<' && text[i] != '>' && text[i] != '[' && text[i] != ']')
                i++;
            if (i == start) { i++; continue; }
            tokens.Add(text.Substring(start, i - start));
        }
        return tokens;
    }

    private static bool TryParseHexCode(string tok, out int code)
    {
        code = 0;
        // Needs at least one character between the brackets, so "<>" fails; spaces inside are
        // removed before the hex parse.
        if (tok.Length < 3 || tok[0] != '<' || tok[^1] != '>') return false;
        return int.TryParse(tok.Substring(1, tok.Length - 2).Replace(" ", ""),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out code);
    }

    private static bool TryDecodeUtf16Hex(string tok, out string result)
    {
        result = string.Empty;
        if (tok.Length < 3 || tok[0] != '<' || tok[^1] != '>') return false;
        string hex = tok.Substring(1, tok.Length - 2).Replace(" ", "");
        // An odd digit count is padded on the left, so "<41>" and "<041>" both give the two-digit
        // case.
        if (hex.Length % 2 == 1) hex = "0" + hex;
        if (hex.Length == 2)
        {
            if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int code))
            {
                result = ((char)code).ToString();
                return true;
            }
            return false;
        }

        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out bytes[i]))
                return false;
        }
        // Longer strings are read as UTF-16 big-endian, so <00410042> gives "AB" and surrogate
        // pairs join into one character.
        result = Encoding.BigEndianUnicode.GetString(bytes);
        return true;
    }

    private static string? ResolveGlyphName(string name)
    {
        string? result = name switch
        {
            "space" => " ",
            "exclam" => "!",
            "quotedbl" => "\"",
            "numbersign" => "#",
            "dollar" => "$",
            "percent" => "%",
            "ampersand" => "&",
            "quotesingle" => "'",
            "parenleft" => "(",
            "parenright" => ")",
            "asterisk" => "*",
            "plus" => "+",
            "comma" => ",",
            "hyphen" or "minus" => "-",
            "period" => ".",
            "slash" => "/",
            "zero" => "0",
            "one" => "1",
            "two" => "2",
            "three" => "3",
            "four" => "4",
            "five" => "5",
            "six" => "6",
            "seven" => "7",
            "eight" => "8",
            "nine" => "9",
            "colon" => ":",
            "semicolon" => ";",
            "less" => "<",
            "equal" => "=",
            "greater" => ">",
            "question" => "?",
            "at" => "@",
            "bracketleft" => "[",
            "backslash" => "\\",
            "bracketright" => "]",
            "underscore" => "_",
            "quoteleft" => "‘",
            "quoteright" => "’",
            "quotedblleft" => "“",
            "quotedblright" => "”",
            "bullet" => "•",
            "endash" => "–",
            "emdash" => "—",
            "Euro" => "€",
            _ => null,
        };
        if (result != null) return result;
        // A one-character name stands for itself, e.g. "A" gives "A". "uni" names count only with
        // exactly four hex digits. Null tells BuildFont to keep the base table's entry.
        if (name.Length == 1) return name;
        if (name.StartsWith("uni", StringComparison.Ordinal) && name.Length == 7 &&
            int.TryParse(name.AsSpan(3), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int code))
        {
            return ((char)code).ToString();
        }
        return null;
    }

    private static string[] BuildWinAnsiTable()
    {
        var table = new string[256];
        // Every code first maps to the char with the same number. Only the 128–159 slots listed
        // below are replaced, so 129, 141, 143, 144 and 157 keep their control characters.
        for (int i = 0; i < 256; i++) table[i] = ((char)i).ToString();
        // Control range 128-159 in WinAnsi mapping to Unicode
        table[128] = "€"; table[130] = "‚"; table[131] = "ƒ"; table[132] = "„";
        table[133] = "…"; table[134] = "†"; table[135] = "‡"; table[136] = "ˆ";
        table[137] = "‰"; table[138] = "Š"; table[139] = "‹"; table[140] = "Œ";
        table[142] = "Ž"; table[145] = "‘"; table[146] = "’"; table[147] = "“";
        table[148] = "”"; table[149] = "•"; table[150] = "–"; table[151] = "—";
        table[152] = "˜"; table[153] = "™"; table[154] = "š"; table[155] = "›";
        table[156] = "œ"; table[158] = "ž"; table[159] = "Ÿ";
        return table;
    }

    private static string[] BuildMacRomanTable()
    {
        var table = new string[256];
        // All 256 codes start as the same-numbered char, and only the seven slots assigned below
        // differ from that.
        for (int i = 0; i < 128; i++) table[i] = ((char)i).ToString();
        for (int i = 128; i < 256; i++) table[i] = ((char)i).ToString();
        table[208] = "–"; table[209] = "—"; table[210] = "“"; table[211] = "”";
        table[212] = "‘"; table[213] = "’"; table[165] = "•";
        return table;
    }
}

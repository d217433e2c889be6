/*
 * Tokenizes raw PDF bytes into PdfObject values using a single cursor, _pos, which every reader
 * advances and which the constructor and Position clamp to the buffer bounds. ReadObject is the
 * dispatcher: it skips whitespace and comments, then chooses a reader by the first byte (string,
 * name, array or dictionary), and those readers call back into ReadObject for nested values.
 * Otherwise it reads a word token, which becomes a boolean, null, number, indirect reference or
 * operator. A dictionary followed by the stream keyword becomes a PdfStream whose length comes
 * from /Length, from an optional resolver callback, or from a scan for endstream. Stray or
 * unreadable bytes are consumed and reported as null, so callers keep calling until the position
 * reaches Length.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Rpdf.Core.Pdf;

/// <summary>
/// Byte-oriented PDF lexer. Reads PdfObjects (numbers, names, strings, refs, dicts, arrays)
/// and operators from raw bytes. Not thread-safe; one instance per parse.
/// </summary>
public sealed class PdfLexer
{
    private readonly byte[] _data;
    private int _pos;

    public PdfLexer(byte[] data, int startPos = 0)
    {
        _data = data;
        // Because of the clamp, a start past the end gives immediate end-of-data (ReadObject
        // returns null) and a negative start begins at byte 0, with no index exception in either
        // case.
        _pos = Math.Clamp(startPos, 0, data.Length);
    }

    public int Position
    {
        get => _pos;
        set => _pos = Math.Clamp(value, 0, _data.Length);
    }

    public int Length => _data.Length;

    /// <summary>
    /// These are the six PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
    /// </summary>
    public static bool IsWhitespace(byte b) =>
        b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;

    /// <summary>
    /// These bytes end a word token or a name, so "/Type/Page" splits into two names and "5%x" ends
    /// the number before the comment.
    /// </summary>
    public static bool IsDelimiter(byte b) =>
        b == (byte)'(' || b == (byte)')' || b == (byte)'<' || b == (byte)'>' ||
        b == (byte)'[' || b == (byte)']' || b == (byte)'{' || b == (byte)'}' ||
        b == (byte)'/' || b == (byte)'%';

    /// <summary>Skip whitespace and % comments.</summary>
    public void SkipWhitespaceAndComments()
    {
        while (_pos < _data.Length)
        {
            byte b = _data[_pos];
            if (IsWhitespace(b))
            {
                _pos++;
            }
            else if (b == (byte)'%')
            {
                // A comment runs up to, but not including, the next CR or LF. The outer loop then
                // consumes that EOL as whitespace, so consecutive comment lines are all skipped.
                while (_pos < _data.Length && _data[_pos] != 13 && _data[_pos] != 10)
                    _pos++;
            }
            else break;
        }
    }

    /// <summary>
    /// Read the next PdfObject. Returns null at end or on unrecoverable parse failure.
    /// For structural parsing, keywords like "R" after two numbers are turned into PdfRef.
    /// </summary>
    public PdfObject? ReadObject(Func<PdfRef, int?>? resolveStreamLength = null, bool contentStreamMode = false)
    {
        SkipWhitespaceAndComments();
        if (_pos >= _data.Length) return null;

        // Nested dictionaries and arrays recurse through ReadObject. When the thread's stack is
        // nearly exhausted, one byte is dropped and null is returned: the array loop then
        // continues and the dictionary loop stops, instead of the stack overflowing.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
        {
            // Nesting too deep to follow; skip this byte
            _pos++;
            return null;
        }

        byte b = _data[_pos];
        if (b == '(') return ReadLiteralString();
        if (b == '<')
        {
            if (_pos + 1 < _data.Length && _data[_pos + 1] == '<')
                return ReadDictOrStream(resolveStreamLength, contentStreamMode);
            return ReadHexString();
        }
        // A '>' reaching this point has no opening '<'. Dropping it, or a '>>' pair together, and
        // returning null lets the enclosing loop resynchronize.
        if (b == '>')
        {
            // Stray; skip
            if (_pos + 1 < _data.Length && _data[_pos + 1] == '>') { _pos += 2; return null; }
            _pos++; return null;
        }
        if (b == '[') return ReadArray(resolveStreamLength, contentStreamMode);
        if (b == ']') { _pos++; return null; } // stray
        if (b == '/') return ReadName();
        if (b == '{' || b == '}')
        {
            _pos++;
            return new PdfOperator(((char)b).ToString());
        }

        // Word token
        string tok = ReadWordToken();
        // An empty token means the cursor sits on a delimiter that no branch above handles, such
        // as a stray ')'. Consuming one byte guarantees progress on the next call.
        if (string.IsNullOrEmpty(tok))
        {
            _pos++;
            return null;
        }

        if (tok == "true") return new PdfBool(true);
        if (tok == "false") return new PdfBool(false);
        if (tok == "null") return PdfNull.Instance;

        // Integers are tried before reals, so "12" becomes PdfInt and "12.5" falls through to
        // PdfReal. A digit string outside the long range fails long parsing and then parses as a
        // real.
        if (TryParseInt(tok, out long iv))
        {
            // The reference lookahead is skipped in content-stream mode, so operand runs like "1 0
            // 0 1 0 0 cm" stay plain numbers. Dictionary keys are also read in this mode.
            if (!contentStreamMode)
            {
                // Check for "num gen R"
                int savePos = _pos;
                // Lookahead for "num gen R": in "12 0 R" the number 12 is read, "0" is peeked as
                // the generation, then "R" is peeked, and PdfRef(12,0) is returned. If either peek
                // fails, the cursor returns to just after the first number, so "12 0 obj" yields
                // PdfInt 12 and the next call reads the 0.
                SkipWhitespaceAndComments();
                var genToken = PeekWordToken(out int genEnd);
                // A negative generation rules out a reference, so "3 -1 R" yields PdfInt 3.
                if (TryParseInt(genToken, out long gv) && gv >= 0)
                {
                    int genStart = _pos;
                    _pos = genEnd;
                    SkipWhitespaceAndComments();
                    var rTok = PeekWordToken(out int rPos);
                    if (rTok == "R")
                    {
                        // The R is consumed only after both numbers have matched. The generation
                        // token itself was already skipped by the assignment of genEnd above.
                        _pos = rPos; // consume R
                        return new PdfRef((int)iv, (int)gv);
                    }
                    _pos = genStart;
                }
                _pos = savePos;
            }
            return new PdfInt(iv);
        }
        if (TryParseReal(tok, out double dv))
            return new PdfReal(dv);

        // Any other word, including structural keywords such as obj, endobj and stream and all
        // content-stream operators, is returned as PdfOperator for the caller to interpret.
        return new PdfOperator(tok);
    }

    private PdfObject ReadDictOrStream(Func<PdfRef, int?>? resolveStreamLength, bool contentStreamMode)
    {
        // Assumes already at "<<"
        _pos += 2;
        var dict = new PdfDict();
        while (_pos < _data.Length)
        {
            SkipWhitespaceAndComments();
            if (_pos + 1 < _data.Length && _data[_pos] == '>' && _data[_pos + 1] == '>')
            {
                _pos += 2; break;
            }
            // Keys are read in content-stream mode, so an integer in key position cannot pull the
            // following tokens into a reference. Keys that are not names are read and discarded,
            // and a null key or value ends the dictionary early, keeping the entries already set.
            var key = ReadObject(resolveStreamLength, true);
            if (key == null) break;
            if (key is PdfName n)
            {
                var val = ReadObject(resolveStreamLength, false);
                if (val == null) break;
                // Set overwrites existing entries, so when a key repeats, the last value wins.
                dict.Set(n.Value, val);
            }
        }

        // Check for stream keyword
        if (contentStreamMode) return dict;
        // Outside content-stream mode, the bytes after '>>' are checked for the stream keyword.
        // savePos puts the cursor back to just after '>>' when that keyword is absent, so whatever
        // follows is left for the next ReadObject.
        int savePos = _pos;
        SkipWhitespaceAndComments();
        if (MatchKeywordAtCurrent("stream"))
        {
            _pos += 6;
            // Skip one EOL
            if (_pos < _data.Length && _data[_pos] == 13) _pos++;
            if (_pos < _data.Length && _data[_pos] == 10) _pos++;
            // start is the first data byte. After "stream\r\n" the cursor has moved 6 + 2 bytes
            // past the keyword's start, after "stream\n" it has moved 6 + 1, and a lone CR is also
            // accepted.
            int start = _pos;

            // A direct numeric /Length is used first, with a real truncated by GetInt. An indirect
            // length such as "5 0 R" can only be resolved by the caller-supplied callback, because
            // the referenced object lies elsewhere in the file.
            int? length = dict.GetInt("Length");
            if (length == null && dict.Get("Length") is PdfRef lr && resolveStreamLength != null)
                length = resolveStreamLength(lr);

            // The length is used only if it fits in the remaining bytes. For example, Length 100
            // with 40 bytes left falls through to the endstream scan instead of making BlockCopy
            // throw.
            if (length != null && length.Value >= 0 && length.Value <= _data.Length - start)
            {
                var data = new byte[length.Value];
                Buffer.BlockCopy(_data, start, data, 0, length.Value);
                _pos = start + length.Value;
                // optional EOL then endstream
                SkipWhitespaceAndComments();
                if (MatchKeywordAtCurrent("endstream")) _pos += 9;
                return new PdfStream(dict, data);
            }

            // Fallback: scan to endstream
            int endIdx = FindEndStream(start);
            // Without a usable length, the body runs up to the first "endstream" after start,
            // minus one trailing EOL. If the keyword never appears, endIdx is the buffer end and
            // all remaining data becomes the body.
            int end = Math.Max(0, endIdx - start);
            var body = new byte[end];
            Buffer.BlockCopy(_data, start, body, 0, end);
            _pos = endIdx;
            SkipWhitespaceAndComments();
            if (MatchKeywordAtCurrent("endstream")) _pos += 9;
            return new PdfStream(dict, body);
        }
        _pos = savePos;
        return dict;
    }

    /// <summary>
    /// Returns an absolute index no smaller than start: the position of the first "endstream" at or
    /// after start, backed off over one CRLF, LF or CR. For example, "ABC\r\nendstream" beginning
    /// at start gives start + 3.
    /// </summary>
    private int FindEndStream(int start)
    {
        // Search for "endstream"
        ReadOnlySpan<byte> needle = "endstream"u8;
        var span = _data.AsSpan(start);
        int idx = span.IndexOf(needle);
        if (idx < 0) return _data.Length;
        // Trim a trailing EOL before endstream if present
        int end = start + idx;
        // Back off one EOL
        if (end > start && _data[end - 1] == '\n')
        {
            end--;
            if (end > start && _data[end - 1] == '\r') end--;
        }
        else if (end > start && _data[end - 1] == '\r')
        {
            end--;
        }
        return end;
    }

    private PdfArray ReadArray(Func<PdfRef, int?>? resolveStreamLength, bool contentStreamMode)
    {
        _pos++; // '['
        var items = new List<PdfObject>();
        // A missing ']' lets the array run to the end of the data and return what it has
        // collected.
        while (_pos < _data.Length)
        {
            SkipWhitespaceAndComments();
            if (_pos >= _data.Length) break;
            if (_data[_pos] == ']') { _pos++; break; }
            var o = ReadObject(resolveStreamLength, contentStreamMode);
            // Null results from stray bytes or the depth guard are dropped without ending the
            // array, so "[1 ) 2]" yields two items.
            if (o != null) items.Add(o);
        }
        return new PdfArray(items);
    }

    private PdfName ReadName()
    {
        _pos++; // '/'
        var sb = new List<byte>(32);
        while (_pos < _data.Length)
        {
            byte b = _data[_pos];
            if (IsWhitespace(b) || IsDelimiter(b)) break;
            // A '#' followed by two hex digits is unescaped ("/A#20B" gives "A B"). A '#' without
            // two valid hex digits after it is kept as a literal byte.
            if (b == '#' && _pos + 2 < _data.Length)
            {
                int hi = HexNibble(_data[_pos + 1]);
                int lo = HexNibble(_data[_pos + 2]);
                if (hi >= 0 && lo >= 0)
                {
                    sb.Add((byte)((hi << 4) | lo));
                    _pos += 3;
                    continue;
                }
            }
            sb.Add(b);
            _pos++;
        }
        // The collected bytes are decoded as UTF-8, so escaped multi-byte sequences form a single
        // character.
        return new PdfName(Encoding.UTF8.GetString(sb.ToArray()));
    }

    private PdfString ReadLiteralString()
    {
        _pos++; // '('
        var sb = new List<byte>(64);
        // depth counts unbalanced parentheses, so "(a(b)c)" yields "a(b)c". Only the closing ')'
        // that brings depth to zero is dropped, and a string with no closing parenthesis runs to
        // the end of the data.
        int depth = 1;
        while (_pos < _data.Length && depth > 0)
        {
            byte b = _data[_pos++];
            if (b == (byte)'(') { depth++; sb.Add(b); continue; }
            if (b == (byte)')') { depth--; if (depth > 0) sb.Add(b); continue; }
            // A backslash that is the last byte of the data fails this test and is kept as a plain
            // byte.
            if (b == (byte)'\\' && _pos < _data.Length)
            {
                byte c = _data[_pos++];
                switch (c)
                {
                    case (byte)'\n':
                        // escaped EOL: skip
                        break;
                    case (byte)'n': sb.Add((byte)'\n'); break;
                    case (byte)'r': sb.Add((byte)'\r'); break;
                    case (byte)'t': sb.Add((byte)'\t'); break;
                    case (byte)'b': sb.Add(8); break;
                    case (byte)'f': sb.Add(12); break;
                    case (byte)'(': sb.Add((byte)'('); break;
                    case (byte)')': sb.Add((byte)')'); break;
                    case (byte)'\\': sb.Add((byte)'\\'); break;
                    case (byte)'\r':
                        // escaped EOL: skip
                        if (_pos < _data.Length && _data[_pos] == '\n') _pos++;
                        break;
                    default:
                        // Takes up to three octal digits in total, so \101 gives 65, and values
                        // above 255 such as \777 keep only their low eight bits (255). Any other
                        // escaped byte is kept without its backslash.
                        if (c >= (byte)'0' && c <= (byte)'7')
                        {
                            int oct = c - (byte)'0';
                            for (int i = 0; i < 2 && _pos < _data.Length; i++)
                            {
                                byte d = _data[_pos];
                                if (d < '0' || d > '7') break;
                                oct = (oct << 3) | (d - (byte)'0');
                                _pos++;
                            }
                            sb.Add((byte)(oct & 0xFF));
                        }
                        else sb.Add(c);
                        break;
                }
                continue;
            }
            sb.Add(b);
        }
        return new PdfString(sb.ToArray(), false);
    }

    private PdfString ReadHexString()
    {
        _pos++; // '<'
        var hex = new List<byte>(32);
        // pending holds the high nibble while waiting for its partner, with -1 meaning none is
        // waiting.
        int pending = -1;
        while (_pos < _data.Length)
        {
            byte b = _data[_pos++];
            if (b == '>') break;
            if (IsWhitespace(b)) continue;
            int nib = HexNibble(b);
            // Whitespace and any non-hex byte are ignored rather than treated as errors.
            if (nib < 0) continue;
            if (pending < 0) pending = nib;
            else { hex.Add((byte)((pending << 4) | nib)); pending = -1; }
        }
        // An odd final digit is padded with a zero low nibble, so "<ABC>" gives the bytes AB C0.
        if (pending >= 0) hex.Add((byte)(pending << 4));
        return new PdfString(hex.ToArray(), true);
    }

    /// <summary>
    /// Consumes the longest run of non-whitespace, non-delimiter bytes. It returns an empty string
    /// without moving when the cursor already sits on whitespace or a delimiter, and ASCII decoding
    /// turns bytes above 0x7F into '?'.
    /// </summary>
    public string ReadWordToken()
    {
        int start = _pos;
        while (_pos < _data.Length && !IsWhitespace(_data[_pos]) && !IsDelimiter(_data[_pos]))
            _pos++;
        return Encoding.ASCII.GetString(_data, start, _pos - start);
    }

    /// <summary>
    /// Performs the same scan as ReadWordToken but leaves _pos untouched and reports the end index,
    /// so ReadObject can look ahead and commit only by assigning endPos.
    /// </summary>
    private string PeekWordToken(out int endPos)
    {
        int p = _pos;
        while (p < _data.Length && !IsWhitespace(_data[p]) && !IsDelimiter(_data[p]))
            p++;
        endPos = p;
        return Encoding.ASCII.GetString(_data, _pos, p - _pos);
    }

    private bool MatchKeywordAtCurrent(string kw)
    {
        // The keyword must end at a boundary, so "streamX" does not match, while a keyword ending
        // exactly at the end of the data does.
        if (_pos + kw.Length > _data.Length) return false;
        for (int i = 0; i < kw.Length; i++)
        {
            if (_data[_pos + i] != (byte)kw[i]) return false;
        }
        // must be followed by whitespace or a delimiter
        if (_pos + kw.Length < _data.Length)
        {
            byte nx = _data[_pos + kw.Length];
            if (!IsWhitespace(nx) && !IsDelimiter(nx)) return false;
        }
        return true;
    }

    /// <summary>Skip an inline image (BI ... ID ... EI). Assumes "BI" was already read.</summary>
    public void SkipInlineImage()
    {
        // The header loop stops at ID or at the first token ReadWordToken returns empty for, such
        // as a '/' name. Either way, the data scan below starts from wherever the loop stopped.
        while (_pos < _data.Length)
        {
            // Read tokens until ID
            SkipWhitespaceAndComments();
            var tok = ReadWordToken();
            if (tok == "ID" || string.IsNullOrEmpty(tok)) break;
        }
        // One whitespace separates ID from data
        if (_pos < _data.Length && IsWhitespace(_data[_pos])) _pos++;
        while (_pos + 2 < _data.Length)
        {
            // The match requires whitespace, then 'E' and 'I', then whitespace or the end of the
            // data. The cursor ends just after EI, so for "... EI Q" the next read sees Q.
            if (IsWhitespace(_data[_pos]) && _data[_pos + 1] == 'E' && _data[_pos + 2] == 'I')
            {
                if (_pos + 3 >= _data.Length || IsWhitespace(_data[_pos + 3]))
                {
                    _pos += 3;
                    return;
                }
            }
            _pos++;
        }
    }

    /// <summary>
    /// The return value -1 marks a non-hex byte. Names keep such a byte literally, and hex strings
    /// ignore it.
    /// </summary>
    private static int HexNibble(byte b)
    {
        if (b >= '0' && b <= '9') return b - '0';
        if (b >= 'a' && b <= 'f') return b - 'a' + 10;
        if (b >= 'A' && b <= 'F') return b - 'A' + 10;
        return -1;
    }

    /// <summary>
    /// InvariantCulture fixes '.' as the decimal separator regardless of the machine's locale. The
    /// Integer style accepts a leading sign, so "+5" and "-3" parse.
    /// </summary>
    private static bool TryParseInt(string s, out long val) =>
        long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);

    /// <summary>
    /// The Float style accepts a decimal point and an exponent, so ".5", "-3." and "1e3" all become
    /// reals.
    /// </summary>
    private static bool TryParseReal(string s, out double val) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
}

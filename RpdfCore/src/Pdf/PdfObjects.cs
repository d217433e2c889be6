/*
 * Defines the value types that PdfLexer produces: an abstract base, one class per PDF object kind,
 * and PdfOperator for bare keywords, all exposing getter-only properties. Numeric access goes
 * through the AsDouble/AsLong/AsInt virtuals, which non-numeric kinds answer with the caller's
 * fallback, and through PdfDict's typed getters, which accept both integer and real entries.
 * PdfString keeps raw bytes and decodes text only on request, and PdfRef compares by object and
 * generation number so it can serve as a dictionary key.
 */
using System.Text;

namespace Rpdf.Core.Pdf;

/// <summary>Base class for all PDF object types.</summary>
public abstract class PdfObject
{
    /// <summary>Convert to double if numeric; returns fallback otherwise.</summary>
    public virtual double AsDouble(double fallback = 0) => fallback;

    /// <summary>Convert to long if integral; returns fallback otherwise.</summary>
    public virtual long AsLong(long fallback = 0) => fallback;

    /// <summary>Convert to int if integral; returns fallback otherwise.</summary>
    public virtual int AsInt(int fallback = 0) => (int)AsLong(fallback);
}

public sealed class PdfNull : PdfObject
{
    /// <summary>
    /// This is a singleton, and the private constructor prevents other instances, so every parsed
    /// null is the same object as Instance.
    /// </summary>
    public static readonly PdfNull Instance = new();
    private PdfNull() { }
    public override string ToString() => "null";
}

public sealed class PdfBool : PdfObject
{
    public bool Value { get; }
    public PdfBool(bool value) => Value = value;
    public override string ToString() => Value ? "true" : "false";
}

public sealed class PdfInt : PdfObject
{
    public long Value { get; }
    public PdfInt(long value) => Value = value;
    public override long AsLong(long fallback = 0) => Value;
    public override double AsDouble(double fallback = 0) => Value;
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class PdfReal : PdfObject
{
    public double Value { get; }
    public PdfReal(double value) => Value = value;
    /// <summary>
    /// Math.Round defaults to round-half-to-even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public override long AsLong(long fallback = 0) => (long)Math.Round(Value);
    public override double AsDouble(double fallback = 0) => Value;
    /// <summary>
    /// Formats with at most four decimals and no trailing zeros: 1.5 gives "1.5", 2.0 gives "2" and
    /// 0.333333 gives "0.3333".
    /// </summary>
    public override string ToString() => Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class PdfName : PdfObject
{
    /// <summary>
    /// Value holds the name without its leading slash, after any '#xx' unescaping. ToString adds
    /// the slash back.
    /// </summary>
    public string Value { get; }
    public PdfName(string value) => Value = value;
    public override string ToString() => "/" + Value;
}

/// <summary>A PDF string — may be hex or literal. Bytes are preserved raw.</summary>
public sealed class PdfString : PdfObject
{
    public byte[] RawBytes { get; }
    public bool IsHex { get; }

    public PdfString(byte[] rawBytes, bool isHex = false)
    {
        RawBytes = rawBytes;
        IsHex = isHex;
    }

    /// <summary>Decode as PDFDocEncoding, with UTF-16BE BOM handling.</summary>
    public string DecodeTextString()
    {
        var b = RawBytes;
        // An FE FF prefix selects UTF-16BE and an EF BB BF prefix selects UTF-8, and either prefix
        // is stripped before decoding. Any other input, including an empty array, goes byte by
        // byte through the PDFDocEncoding table.
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        return PdfDocEncoding.Decode(b);
    }

    /// <summary>Convert raw bytes to a string using Latin-1 mapping.</summary>
    public string ToLatin1() => Encoding.Latin1.GetString(RawBytes);
}

public sealed class PdfArray : PdfObject
{
    /// <summary>
    /// The list passed to the constructor is stored as given, not copied. The indexer throws for
    /// indices outside 0..Count-1.
    /// </summary>
    public List<PdfObject> Items { get; }
    public PdfArray() => Items = new List<PdfObject>();
    public PdfArray(List<PdfObject> items) => Items = items;
    public int Count => Items.Count;
    public PdfObject this[int index] => Items[index];
}

public sealed class PdfDict : PdfObject
{
    public Dictionary<string, PdfObject> Entries { get; }
    /// <summary>
    /// Keys compare ordinally, so "Length" and "length" are distinct. The second constructor keeps
    /// the caller's dictionary along with its comparer.
    /// </summary>
    public PdfDict() => Entries = new(StringComparer.Ordinal);
    public PdfDict(Dictionary<string, PdfObject> entries) => Entries = entries;

    public bool ContainsKey(string key) => Entries.ContainsKey(key);

    public PdfObject? Get(string key) => Entries.TryGetValue(key, out var v) ? v : null;
    public void Set(string key, PdfObject value) => Entries[key] = value;

    public string? GetName(string key) => Get(key) is PdfName n ? n.Value : null;
    /// <summary>
    /// The casts truncate reals toward zero, so 12.9 gives 12 and -1.5 gives -1. A PdfRef or any
    /// other kind gives null, which lets ReadDictOrStream detect an indirect Length.
    /// </summary>
    public int? GetInt(string key) =>
        Get(key) is PdfInt i ? (int)i.Value :
        Get(key) is PdfReal r ? (int)r.Value : (int?)null;
    public long? GetLong(string key) =>
        Get(key) is PdfInt i ? i.Value :
        Get(key) is PdfReal r ? (long)r.Value : (long?)null;
    /// <summary>
    /// Both numeric kinds widen to double, and entries that are missing or non-numeric give null.
    /// </summary>
    public double? GetDouble(string key) =>
        Get(key) is PdfReal r ? r.Value :
        Get(key) is PdfInt i ? i.Value : (double?)null;
}

public sealed class PdfStream : PdfObject
{
    public PdfDict Dict { get; }
    /// <summary>
    /// RawData holds the bytes as handed to the constructor. Nothing here applies the filters named
    /// in Dict.
    /// </summary>
    public byte[] RawData { get; }

    public PdfStream(PdfDict dict, byte[] rawData)
    {
        Dict = dict;
        RawData = rawData;
    }
}

/// <summary>Indirect reference "num gen R".</summary>
public sealed class PdfRef : PdfObject, IEquatable<PdfRef>
{
    public int ObjNum { get; }
    public int GenNum { get; }
    public PdfRef(int objNum, int genNum = 0) { ObjNum = objNum; GenNum = genNum; }
    /// <summary>
    /// Equality and the hash both use the pair (ObjNum, GenNum), so two separately parsed "5 0 R"
    /// references match as dictionary keys.
    /// </summary>
    public bool Equals(PdfRef? other) => other != null && ObjNum == other.ObjNum && GenNum == other.GenNum;
    public override bool Equals(object? obj) => Equals(obj as PdfRef);
    public override int GetHashCode() => HashCode.Combine(ObjNum, GenNum);
    public override string ToString() => $"{ObjNum} {GenNum} R";
}

/// <summary>A content-stream operator (for lexer clients).</summary>
public sealed class PdfOperator : PdfObject
{
    /// <summary>
    /// Name is the raw token text, for example "Tj", "obj" or a single brace.
    /// </summary>
    public string Name { get; }
    public PdfOperator(string name) => Name = name;
    public override string ToString() => Name;
}

/*
 * Parses a PDF held in a byte array and exposes its objects, trailer, document info and pages.
 * Parse builds the parser and runs Load. Load follows startxref through the chain of classic xref
 * tables and xref streams to fill the offset and compressed-object maps. If that chain fails or
 * yields no Root, it scans the file line by line for object headers and trailers instead. Objects
 * are then read on demand by number through GetIndirectObject, which caches them and unpacks
 * object streams. Once the maps exist, Title and Author are read from the Info dictionary and the
 * page tree is walked into Pages.
 */
using System.Globalization;
using System.Text;

namespace Rpdf.Core.Pdf;

/// <summary>
/// In-memory PDF parser: xref (classic + xref streams), object streams, page tree, basic text info.
/// </summary>
public sealed class PdfDocumentParser
{
    private readonly byte[] _data;
    public byte[] RawBytes => _data;
    /// <summary>
    /// Maps object number to the byte offset of its "N G obj" header. The xref chain adds entries
    /// with TryAdd, so the first section read, the newest one, wins; the recovery scan overwrites
    /// instead.
    /// </summary>
    private readonly Dictionary<int, long> _objectOffsets = new();
    /// <summary>
    /// Filled from type-2 xref stream rows: the number of the object stream holding the object, and
    /// the index stored in that row.
    /// </summary>
    private readonly Dictionary<int, (int StmObj, int IndexInStm)> _compressedObjects = new();
    /// <summary>
    /// Only non-null results are cached, so an object that fails to read is attempted again on
    /// every lookup.
    /// </summary>
    private readonly Dictionary<int, PdfObject> _objectCache = new();
    /// <summary>
    /// Per object stream: object number mapped to the absolute offset inside the decoded data,
    /// built from the stream's header pairs.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, int>> _objStmIndexCache = new();
    private readonly Dictionary<int, (byte[] Raw, int First)> _objStmDataCache = new();
    public PdfDict Trailer { get; private set; } = new();
    public List<PdfPageNode> Pages { get; } = [];
    public string Title { get; private set; } = string.Empty;
    public string Author { get; private set; } = string.Empty;

    public PdfDocumentParser(byte[] data) => _data = data;

    public static PdfDocumentParser Parse(byte[] data)
    {
        var parser = new PdfDocumentParser(data);
        parser.Load();
        return parser;
    }

    private void Load()
    {
        // A negative value means no usable startxref was found, which skips straight to the
        // recovery scan.
        long xrefOffset = FindStartXref();
        bool parsed = false;
        if (xrefOffset >= 0 && xrefOffset < _data.Length)
        {
            try
            {
                parsed = LoadXrefChain(xrefOffset);
            }
            catch
            {
                parsed = false;
            }
        }

        // Recovery also runs when the chain produced a trailer without Root. The scan then adds to
        // maps that may already be partly filled.
        if (!parsed || Trailer.Get("Root") == null)
            LinearScanObjects();

        // The trailer must be final before this point, because both steps start from its Info and
        // Root entries.
        ResolveInfo();
        BuildPageTree();
    }

    private long FindStartXref()
    {
        // The tail is searched first. For a 10000-byte file, searchStart is 1808 and pos is
        // relative to it. The full-file fallback resets searchStart to 0 so that searchStart + pos
        // stays absolute.
        int searchStart = Math.Max(0, _data.Length - 8192);
        int pos = Encoding.ASCII.GetString(_data, searchStart, _data.Length - searchStart)
            .LastIndexOf("startxref", StringComparison.Ordinal);
        if (pos < 0)
        {
            pos = Encoding.ASCII.GetString(_data).LastIndexOf("startxref", StringComparison.Ordinal);
            if (pos < 0) return -1;
            searchStart = 0;
        }

        // Adding 9 skips the keyword "startxref" itself.
        var lex = new PdfLexer(_data, searchStart + pos + 9);
        lex.SkipWhitespaceAndComments();
        var offsetStr = lex.ReadWordToken();
        return long.TryParse(offsetStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : -1;
    }

    private bool LoadXrefChain(long offset)
    {
        // Prev offsets already seen stop the loop, so a Prev pointing back into the chain cannot
        // cycle.
        var visited = new HashSet<long>();
        PdfDict? lastTrailer = null;
        long nextOff = offset;

        while (nextOff >= 0 && nextOff < _data.Length && visited.Add(nextOff))
        {
            var lexer = new PdfLexer(_data, (int)nextOff);
            lexer.SkipWhitespaceAndComments();
            int start = lexer.Position;

            // A section starting with the "xref" keyword is a classic table. Anything else must be
            // an indirect object that is a stream with /Type /XRef, or the chain ends.
            if (MatchAsciiAt(start, "xref"))
            {
                lexer.Position = start + 4;
                ParseClassicXrefTable(lexer);
                lexer.SkipWhitespaceAndComments();
                var trailerKeyword = lexer.ReadWordToken();
                if (trailerKeyword != "trailer") break;
                if (lexer.ReadObject() is not PdfDict trailerDict) break;
                // Only the first section's trailer, the newest one, becomes Trailer; older
                // trailers contribute only their Prev and XRefStm links.
                if (lastTrailer == null) lastTrailer = trailerDict;
                // In hybrid files XRefStm points at an extra xref stream. It is loaded before
                // following Prev, so its entries outrank older sections but not this table's own
                // rows.
                if (trailerDict.GetLong("XRefStm") is { } xrefStm and > 0L
                    && xrefStm < _data.Length)
                {
                    LoadXrefStreamOnly(xrefStm);
                }
                nextOff = trailerDict.GetLong("Prev") ?? -1;
            }
            else
            {
                var (_, _, obj) = ReadIndirectObjectAt(start);
                if (obj is not PdfStream xstm || xstm.Dict.GetName("Type") != "XRef") break;
                if (lastTrailer == null) lastTrailer = xstm.Dict;
                ParseXrefStream(xstm);
                nextOff = xstm.Dict.GetLong("Prev") ?? -1;
            }
        }

        if (lastTrailer != null)
        {
            Trailer = lastTrailer;
            return true;
        }

        return false;
    }

    private void LoadXrefStreamOnly(long offset)
    {
        var (_, _, obj) = ReadIndirectObjectAt((int)offset);
        if (obj is PdfStream xstm && xstm.Dict.GetName("Type") == "XRef")
            ParseXrefStream(xstm);
    }

    /// <summary>
    /// Reads subsections of "start count" followed by count rows of "offset gen type". On
    /// "trailer", an empty token or a non-number, it rewinds to the row start so the caller can
    /// read that token again.
    /// </summary>
    private void ParseClassicXrefTable(PdfLexer lexer)
    {
        while (lexer.Position < lexer.Length)
        {
            lexer.SkipWhitespaceAndComments();
            int rowStart = lexer.Position;
            var w1 = lexer.ReadWordToken();
            if (w1 == "trailer" || string.IsNullOrEmpty(w1))
            {
                lexer.Position = rowStart;
                return;
            }

            if (!int.TryParse(w1, NumberStyles.Integer, CultureInfo.InvariantCulture, out int startNum))
            {
                lexer.Position = rowStart;
                return;
            }

            lexer.SkipWhitespaceAndComments();
            // An unreadable count ends the table without rewinding.
            if (!int.TryParse(lexer.ReadWordToken(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                break;

            for (int i = 0; i < count; i++)
            {
                lexer.SkipWhitespaceAndComments();
                if (lexer.Position >= lexer.Length) return;
                var offStr = lexer.ReadWordToken();
                if (string.IsNullOrEmpty(offStr)) return;
                lexer.SkipWhitespaceAndComments();
                lexer.ReadWordToken(); // gen
                lexer.SkipWhitespaceAndComments();
                var type = lexer.ReadWordToken();
                // Only in-use ("n") rows are recorded; free rows still consume an object number.
                if (type == "n" && long.TryParse(offStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out long off))
                {
                    // For subsection "5 2", the second row (i = 1) describes object 6.
                    int objNum = startNum + i;
                    _objectOffsets.TryAdd(objNum, off);
                }
            }
        }
    }

    /// <summary>
    /// Each row is w0 + w1 + w2 big-endian bytes. Type 1 gives a file offset; type 2 gives an
    /// object stream number and index. Other types are ignored.
    /// </summary>
    private void ParseXrefStream(PdfStream xstm)
    {
        byte[] decompressed = DecodeStream(xstm);
        if (xstm.Dict.Get("W") is not PdfArray warr || warr.Count < 3) return;
        int w0 = warr[0].AsInt(0), w1 = warr[1].AsInt(0), w2 = warr[2].AsInt(0);
        if (w0 < 0 || w1 < 0 || w2 < 0) return;
        long entrySizeLong = (long)w0 + w1 + w2;
        // Row size must be positive and fit within the decoded data.
        if (entrySizeLong <= 0 || entrySizeLong > decompressed.Length) return;
        int entrySize = (int)entrySizeLong;
        int size = xstm.Dict.GetInt("Size") ?? 0;

        var ranges = new List<(int First, int Count)>();
        if (xstm.Dict.Get("Index") is PdfArray idx && idx.Count >= 2)
        {
            // Index holds (first, count) pairs; a trailing unpaired element is ignored. Without
            // Index, the rows cover objects 0 to Size-1.
            for (int i = 0; i + 1 < idx.Count; i += 2)
                ranges.Add((idx[i].AsInt(0), idx[i + 1].AsInt(0)));
        }
        else
        {
            ranges.Add((0, size));
        }

        // p carries across ranges because the rows of all ranges are stored back to back.
        int p = 0;
        foreach (var (rangeStart, rangeCount) in ranges)
        {
            int objNum = rangeStart;
            for (int i = 0; i < rangeCount && p + entrySize <= decompressed.Length; i++, objNum++)
            {
                // A zero-width type field defaults to type 1. With W [1 2 1], the row 01 00 1F 00
                // gives type 1 and offset 31.
                long type = w0 == 0 ? 1 : ReadBigEndianInt(decompressed, p, w0);
                long f2 = ReadBigEndianInt(decompressed, p + w0, w1);
                long f3 = ReadBigEndianInt(decompressed, p + w0 + w1, w2);
                p += entrySize;

                if (type == 1)
                    _objectOffsets.TryAdd(objNum, f2);
                else if (type == 2)
                    _compressedObjects.TryAdd(objNum, ((int)f2, (int)f3));
            }
        }
    }

    /// <summary>
    /// Accumulates bytes most-significant first: 01 02 gives 258, and len 0 gives 0.
    /// </summary>
    private static long ReadBigEndianInt(byte[] buf, int offset, int len)
    {
        long v = 0;
        for (int i = 0; i < len; i++)
            v = (v << 8) | buf[offset + i];
        return v;
    }

    /// <summary>
    /// Recovery mode: records the last "N G obj" line start of each object as its offset and keeps
    /// the last trailer that has a Root.
    /// </summary>
    private void LinearScanObjects()
    {
        var lexer = new PdfLexer(_data, 0);
        while (lexer.Position < _data.Length)
        {
            int tokStart = lexer.Position;
            var line = ReadLineAscii(lexer);
            // The " obj " test matches headers followed by content on the same line, such as "1 0
            // obj <<". The first three tokens must still be number, number, "obj".
            if (line.EndsWith(" obj", StringComparison.Ordinal) || line.Contains(" obj "))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3 && parts[2] == "obj" &&
                    int.TryParse(parts[0], out int num) && int.TryParse(parts[1], out _))
                {
                    // The last occurrence wins, so an incremental update's redefinition of the
                    // same number replaces the older one.
                    _objectOffsets[num] = tokStart;
                }
            }
            else if (line.StartsWith("trailer", StringComparison.Ordinal))
            {
                // Adding 7 skips "trailer". A later trailer containing Root replaces an earlier
                // one.
                var lx = new PdfLexer(_data, tokStart + 7);
                if (lx.ReadObject() is PdfDict td && td.ContainsKey("Root"))
                    Trailer = td;
            }
        }

        // With no trailer Root, the first object in key enumeration order that is a dictionary
        // with /Type /Catalog becomes Root, set directly on the current Trailer.
        if (Trailer.Get("Root") == null)
        {
            foreach (var num in _objectOffsets.Keys)
            {
                if (GetIndirectObject(num) is PdfDict d && d.GetName("Type") == "Catalog")
                {
                    Trailer.Set("Root", new PdfRef(num, 0));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the line without its terminator and consumes CR, LF or CRLF.
    /// </summary>
    private string ReadLineAscii(PdfLexer lexer)
    {
        int start = lexer.Position;
        while (lexer.Position < _data.Length && _data[lexer.Position] != (byte)'\n' && _data[lexer.Position] != (byte)'\r')
            lexer.Position++;
        string line = Encoding.ASCII.GetString(_data, start, lexer.Position - start);
        if (lexer.Position < _data.Length && _data[lexer.Position] == '\r') lexer.Position++;
        if (lexer.Position < _data.Length && _data[lexer.Position] == '\n') lexer.Position++;
        return line;
    }

    /// <summary>
    /// Follows references up to 32 hops and then returns the reference still unresolved. Generation
    /// numbers are ignored, and a missing object yields null.
    /// </summary>
    public PdfObject? Resolve(PdfObject? obj)
    {
        int depth = 0;
        while (obj is PdfRef r)
        {
            if (depth++ >= 32) break;
            obj = GetIndirectObject(r.ObjNum);
        }
        return obj;
    }

    /// <summary>
    /// Lookup order is cache, then direct offsets, then object streams, so an object listed in both
    /// maps is read from its offset.
    /// </summary>
    public PdfObject? GetIndirectObject(int objNum)
    {
        if (_objectCache.TryGetValue(objNum, out var cached)) return cached;
        if (_objectOffsets.TryGetValue(objNum, out var off))
        {
            var (_, _, obj) = ReadIndirectObjectAt((int)off);
            if (obj != null) _objectCache[objNum] = obj;
            return obj;
        }
        if (_compressedObjects.TryGetValue(objNum, out var comp))
        {
            var obj = ReadCompressedObject(comp.StmObj, objNum, comp.IndexInStm);
            if (obj != null) _objectCache[objNum] = obj;
            return obj;
        }
        return null;
    }

    /// <summary>
    /// The stream is decoded and its header parsed once. The header holds N pairs of "objnum
    /// offset", with offsets relative to First: with First 40, the pair "12 15" maps object 12 to
    /// 55.
    /// </summary>
    private PdfObject? ReadCompressedObject(int objStmNum, int targetObjNum, int indexInStm)
    {
        if (!_objStmDataCache.TryGetValue(objStmNum, out var cached))
        {
            // If the stream cannot be loaded, nothing is cached and the next lookup tries again.
            if (GetIndirectObject(objStmNum) is not PdfStream stm) return null;
            int first = (Resolve(stm.Dict.Get("First")) as PdfInt)?.AsInt(0) ?? 0;
            int n = (Resolve(stm.Dict.Get("N")) as PdfInt)?.AsInt(0) ?? 0;
            byte[] raw = DecodeStream(stm);
            cached = (raw, first);
            _objStmDataCache[objStmNum] = cached;

            var lex = new PdfLexer(raw, 0);
            var idx = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                if (lex.ReadObject() is PdfInt num && lex.ReadObject() is PdfInt off)
                    idx[(int)num.Value] = first + (int)off.Value;
            }
            _objStmIndexCache[objStmNum] = idx;
        }

        if (!_objStmIndexCache.TryGetValue(objStmNum, out var indexMap)) return null;
        // The object is found by its number in the stream header; indexInStm is not consulted.
        if (!indexMap.TryGetValue(targetObjNum, out int offset)) return null;

        var lex2 = new PdfLexer(cached.Raw, offset);
        return lex2.ReadObject();
    }

    private (int ObjNum, int GenNum, PdfObject? Obj) ReadIndirectObjectAt(int offset)
    {
        if (offset < 0 || offset >= _data.Length) return (-1, 0, null);
        var lex = new PdfLexer(_data, offset);
        lex.SkipWhitespaceAndComments();
        var objNumStr = lex.ReadWordToken();
        lex.SkipWhitespaceAndComments();
        var genStr = lex.ReadWordToken();
        lex.SkipWhitespaceAndComments();
        var objKeyword = lex.ReadWordToken();

        // Anything other than "number number obj" at the offset yields (-1, 0, null).
        if (!int.TryParse(objNumStr, out int objNum) || !int.TryParse(genStr, out int gen) || objKeyword != "obj")
            return (-1, 0, null);

        // The callback lets the lexer resolve an indirect stream /Length through the same lookup,
        // which may itself read another object.
        var obj = lex.ReadObject(lenRef => (GetIndirectObject(lenRef.ObjNum) as PdfInt)?.AsInt(0));
        return (objNum, gen, obj);
    }

    public byte[] DecodeStream(PdfStream stream) =>
        PdfStreamCodec.Decode(stream.RawData, stream.Dict, Resolve);

    private void ResolveInfo()
    {
        if (Resolve(Trailer.Get("Info")) is PdfDict info)
        {
            // Title and Author stay empty unless the entries resolve to strings.
            if (Resolve(info.Get("Title")) is PdfString t) Title = t.DecodeTextString();
            if (Resolve(info.Get("Author")) is PdfString a) Author = a.DecodeTextString();
        }
    }

    private void BuildPageTree()
    {
        if (Resolve(Trailer.Get("Root")) is not PdfDict catalog) return;
        if (Resolve(catalog.Get("Pages")) is not PdfDict pages) return;
        // A4 size in points, used when neither a page nor any ancestor supplies a MediaBox.
        var defaultBox = new[] { 0.0, 0.0, 595.28, 841.89 };
        var visited = new HashSet<int>();
        TraversePageTree(pages, null, defaultBox, null, 0, new PdfDict(), visited);
    }

    /// <summary>
    /// Depth-first walk: pages are numbered in Kids order. Visited object numbers stop cycles and
    /// repeated nodes; dictionaries reached without a reference are not tracked.
    /// </summary>
    private void TraversePageTree(PdfDict node, PdfRef? nodeRef,
        double[]? inheritedMediaBox, double[]? inheritedCropBox, int inheritedRotate,
        PdfDict inheritedResources, HashSet<int> visited)
    {
        if (nodeRef != null && !visited.Add(nodeRef.ObjNum)) return;

        // A node's own value overrides the inherited one; arrays with fewer than 4 entries count
        // as absent.
        var mediaBox = ReadBox(Resolve(node.Get("MediaBox")) as PdfArray) ?? inheritedMediaBox;
        var cropBox = ReadBox(Resolve(node.Get("CropBox")) as PdfArray) ?? inheritedCropBox;
        int rotate = (Resolve(node.Get("Rotate")) as PdfInt)?.AsInt(0) ?? inheritedRotate;
        var resources = MergeResources(inheritedResources, Resolve(node.Get("Resources")) as PdfDict);

        var type = node.GetName("Type");
        // A node is a page when typed Page, or when it is not typed Pages and has Contents but no
        // Kids.
        if (type == "Page" || (type != "Pages" && node.Get("Kids") == null && node.Get("Contents") != null))
        {
            Pages.Add(new PdfPageNode
            {
                PageNumber = Pages.Count + 1,
                PageRef = nodeRef ?? new PdfRef(0, 0),
                Dict = node,
                MediaBox = mediaBox!,
                CropBox = cropBox ?? mediaBox!,
                Rotate = ((rotate % 360) + 360) % 360,
                Resources = resources
            });
            return;
        }

        if (Resolve(node.Get("Kids")) is PdfArray kids)
        {
            foreach (var kidObj in kids.Items)
            {
                var kidRef = kidObj as PdfRef;
                // Kids that do not resolve to a dictionary are skipped.
                if (Resolve(kidObj) is PdfDict kid)
                    TraversePageTree(kid, kidRef, mediaBox, cropBox, rotate, resources, visited);
            }
        }
    }

    private static double[]? ReadBox(PdfArray? arr)
    {
        if (arr == null || arr.Count < 4) return null;
        return new[] { arr[0].AsDouble(0d), arr[1].AsDouble(0d), arr[2].AsDouble(0d), arr[3].AsDouble(0d) };
    }

    /// <summary>
    /// Merges one level deep. Categories that are dictionaries in both parent and child, such as
    /// fonts, are combined key by key with the child winning; any other child value replaces the
    /// parent's. With no child, the parent instance itself is returned.
    /// </summary>
    private PdfDict MergeResources(PdfDict parent, PdfDict? child)
    {
        if (child == null) return parent;
        var merged = new PdfDict();
        foreach (var kv in parent.Entries) merged.Set(kv.Key, kv.Value);
        foreach (var kv in child.Entries)
        {
            if (Resolve(kv.Value) is PdfDict childSub)
            {
                if (Resolve(merged.Get(kv.Key)) is PdfDict parentSub)
                {
                    var sub = new PdfDict();
                    foreach (var x in parentSub.Entries) sub.Set(x.Key, x.Value);
                    foreach (var x in childSub.Entries) sub.Set(x.Key, x.Value);
                    merged.Set(kv.Key, sub);
                }
                else
                {
                    merged.Set(kv.Key, kv.Value);
                }
            }
            else
            {
                merged.Set(kv.Key, kv.Value);
            }
        }
        return merged;
    }

    private bool MatchAsciiAt(int pos, string kw)
    {
        // Compares raw bytes with the keyword's characters; a keyword running past the end of the
        // data never matches.
        if (pos + kw.Length > _data.Length) return false;
        for (int i = 0; i < kw.Length; i++)
            if (_data[pos + i] != (byte)kw[i]) return false;
        return true;
    }
}

/*
 * Parses a TrueType font file held in memory and writes a smaller TrueType file from it for
 * embedding. The constructor reads the table directory into _tables, takes metrics from head,
 * hhea, maxp and hmtx, builds glyph offsets from loca and fills UnicodeToGid from cmap. Every
 * later read slices the same raw bytes through GetTableSpan. MapCodepoint and GetWidthIn1000Em
 * serve text layout. BuildSparseSubset collects the glyphs a set of code points needs, keeps every
 * glyph index in place while emptying unused glyph slots, and passes the chosen tables to
 * AssembleSfnt, which lays out the directory, padding and checksums.
 */
using System.Buffers.Binary;
using System.Text;

namespace Rpdf.Core.Pdf;

/// <summary>
/// TrueType binary data loader and re-assembler (native .NET implementation for dependency-free subsetting).
/// </summary>
public sealed class TrueTypeFontData
{
    /// <summary>
    /// The whole font file. Every span from GetTableSpan slices into it, so it must not change
    /// after construction.
    /// </summary>
    private readonly byte[] _raw;
    /// <summary>
    /// Holds the offset and length of each table, keyed by tag. If a tag repeats in the directory,
    /// the later record wins.
    /// </summary>
    private readonly Dictionary<string, (uint Offset, uint Length)> _tables = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds NumGlyphs + 1 byte offsets into glyf; glyph g occupies [g], [g+1]. Entries whose
    /// source bytes lie past the end of loca stay 0.
    /// </summary>
    private readonly uint[] _locaOffsets;

    public string FontPostScriptName { get; }
    public ushort UnitsPerEm { get; }
    public short IndexToLocFormat { get; }
    public short XMin { get; }
    public short YMin { get; }
    public short XMax { get; }
    public short YMax { get; }
    public short Ascent { get; }
    public short Descent { get; }
    public ushort NumberOfHMetrics { get; }
    public ushort NumGlyphs { get; }
    /// <summary>
    /// Holds one width per glyph. Glyphs at or beyond NumberOfHMetrics repeat the last width read.
    /// </summary>
    public ushort[] AdvanceWidths { get; }
    /// <summary>
    /// Format 4 entries are added first and format 12 entries then overwrite them, so the
    /// full-range subtable wins where both map a code point.
    /// </summary>
    public Dictionary<int, ushort> UnicodeToGid { get; } = new();

    /// <summary>
    /// Field offsets follow the TrueType layout. A missing head, hhea, maxp or hmtx table yields an
    /// empty span, and the first read from it throws.
    /// </summary>
    private TrueTypeFontData(byte[] raw, string postScriptName)
    {
        _raw = raw;
        FontPostScriptName = postScriptName;

        // Table Directory
        var numTables = ReadU16(raw, 4);
        for (var i = 0; i < numTables; i++)
        {
            // Table records start after the 12-byte header and are 16 bytes each: tag, checksum,
            // offset, length. The checksum at +4 is not read.
            var entryOffset = 12 + i * 16;
            var tag = Encoding.ASCII.GetString(raw, entryOffset, 4);
            var offset = ReadU32(raw, entryOffset + 8);
            var length = ReadU32(raw, entryOffset + 12);
            _tables[tag] = (offset, length);
        }

        // head table
        var headSpan = GetTableSpan("head");
        // unitsPerEm sits at 18, the bounding box at 36 to 42, and indexToLocFormat at 50.
        UnitsPerEm = ReadU16(headSpan, 18);
        XMin = ReadI16(headSpan, 36);
        YMin = ReadI16(headSpan, 38);
        XMax = ReadI16(headSpan, 40);
        YMax = ReadI16(headSpan, 42);
        IndexToLocFormat = ReadI16(headSpan, 50);

        // hhea table
        var hheaSpan = GetTableSpan("hhea");
        Ascent = ReadI16(hheaSpan, 4);
        Descent = ReadI16(hheaSpan, 6);
        // In hhea, ascender sits at 4, descender at 6 and numberOfHMetrics at 34.
        NumberOfHMetrics = ReadU16(hheaSpan, 34);

        // maxp table
        var maxpSpan = GetTableSpan("maxp");
        NumGlyphs = ReadU16(maxpSpan, 4);

        // hmtx
        var hmtxSpan = GetTableSpan("hmtx");
        AdvanceWidths = new ushort[NumGlyphs];
        ushort lastWidth = 0;
        for (var i = 0; i < NumGlyphs; i++)
        {
            // Example: with NumberOfHMetrics 3 and NumGlyphs 5, glyphs 3 and 4 reuse glyph 2's
            // width. Reading also stops early if hmtx is too short.
            if (i < NumberOfHMetrics && (i * 4 + 2) <= hmtxSpan.Length)
                lastWidth = ReadU16(hmtxSpan, i * 4);
            AdvanceWidths[i] = lastWidth;
        }

        // loca
        var locaSpan = GetTableSpan("loca");
        _locaOffsets = new uint[NumGlyphs + 1];
        // Format 0 stores half the byte offset, so a stored 0x0010 becomes offset 32.
        if (IndexToLocFormat == 0)
        {
            // Short version (uint16 offset * 2)
            for (var i = 0; i <= NumGlyphs; i++)
            {
                if ((i * 2 + 2) <= locaSpan.Length)
                    _locaOffsets[i] = (uint)ReadU16(locaSpan, i * 2) * 2;
            }
        }
        else
        {
            // Long version (uint32 offset)
            for (var i = 0; i <= NumGlyphs; i++)
            {
                if ((i * 4 + 4) <= locaSpan.Length)
                    _locaOffsets[i] = ReadU32(locaSpan, i * 4);
            }
        }

        // cmap parser
        ParseCmap();
    }

    /// <summary>
    /// Loads System standard Chinese font files directly from Windows fonts directory.
    /// </summary>
    public static TrueTypeFontData LoadSystemFont(bool bold)
    {
        // Candidates are tried in order. The first file that exists and starts with sfnt version
        // 0x00010000 is used; files with any other version tag are skipped.
        var winFontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var candidates = bold
            ? new[] { "Dengb.ttf", "simhei.ttf", "Deng.ttf", "arialbd.ttf", "segoeui.ttf" }
            : new[] { "Deng.ttf", "simhei.ttf", "simkai.ttf", "arial.ttf", "segoeui.ttf" };

        foreach (var candidate in candidates)
        {
            var path = Path.Combine(winFontsDir, candidate);
            if (File.Exists(path))
            {
                var raw = File.ReadAllBytes(path);
                if (raw.Length >= 12 && ReadU32(raw, 0) == 0x00010000)
                {
                    // The PostScript name depends only on the weight, not on which file was found.
                    var psName = bold ? "RpdfDengXian-Bold" : "RpdfDengXian-Regular";
                    return new TrueTypeFontData(raw, psName);
                }
            }
        }

        // Reached when no candidate exists or none passes the header check.
        throw new FileNotFoundException("未在本机 Windows Fonts 目录找到可用的 TrueType 中文字体文件 (Deng.ttf / simhei.ttf)。");
    }

    /// <summary>
    /// Maps Unicode codepoint to Glyph ID (GID).
    /// </summary>
    public ushort MapCodepoint(int codepoint)
    {
        // An unmapped code point falls back to the space glyph if the font maps U+0020, otherwise
        // to glyph 0.
        if (UnicodeToGid.TryGetValue(codepoint, out var gid))
            return gid;
        return UnicodeToGid.TryGetValue(' ', out var spaceGid) ? spaceGid : (ushort)0;
    }

    /// <summary>
    /// Gets advance width of a glyph scaled in 1/1000 em.
    /// </summary>
    public double GetWidthIn1000Em(ushort gid)
    {
        // A gid past the table uses glyph 0's width. Example: advance 1229 at 2048 units per em
        // gives 600.0977, which rounds to 600.1.
        var advance = gid < AdvanceWidths.Length ? AdvanceWidths[gid] : AdvanceWidths[0];
        return Math.Round(advance * 1000.0 / UnitsPerEm, 1);
    }

    /// <summary>
    /// Builds a sparse glyf subset that keeps the original GIDs (including composite components)
    /// and returns a GID→Unicode mapping.
    /// </summary>
    public byte[] BuildSparseSubset(IEnumerable<int> usedCodepoints, out Dictionary<ushort, string> gidToUnicode)
    {
        // Keeps the original glyph numbering, so gids already written with MapCodepoint stay valid
        // in the returned font.
        gidToUnicode = new Dictionary<ushort, string>();
        // Seeded with glyph 0 so its outline is carried into the subset, though it is not queued
        // for component scanning.
        var keepGids = new HashSet<ushort>(new[] { (ushort)0 });
        // Holds gids whose glyf data still needs scanning for composite components. HashSet.Add
        // returning true makes sure each gid is queued only once.
        var queue = new Queue<ushort>();

        foreach (var cp in usedCodepoints)
        {
            // Code points the font lacks resolve through MapCodepoint to the space glyph or glyph
            // 0, and that glyph is kept.
            var gid = MapCodepoint(cp);
            if (keepGids.Add(gid))
                queue.Enqueue(gid);

            // When several code points map to one GID, the first one seen supplies the Unicode
            // text, unless it only fell back to that glyph and the font maps this one itself.
            if (!gidToUnicode.TryGetValue(gid, out var seen)
                || (UnicodeToGid.ContainsKey(cp) && !UnicodeToGid.ContainsKey(char.ConvertToUtf32(seen, 0))))
                gidToUnicode[gid] = char.ConvertFromUtf32(cp);
        }

        var glyfSpan = GetTableSpan("glyf");

        while (queue.Count > 0)
        {
            var gid = queue.Dequeue();
            // Component indices read from glyf can exceed NumGlyphs; those are skipped.
            if (gid >= NumGlyphs) continue;

            var start = _locaOffsets[gid];
            var end = _locaOffsets[gid + 1];
            // A zero-length range is an empty glyph with no outline. The 10-byte glyph header must
            // fit inside glyf.
            if (end <= start || start + 10 > glyfSpan.Length) continue;

            var numContours = ReadI16(glyfSpan, (int)start);
            if (numContours < 0) // Composite Glyph!
            {
                // Component records begin after numberOfContours and the four bounding-box values.
                var p = (int)start + 10;
                while (p + 4 <= end)
                {
                    var flags = ReadU16(glyfSpan, p);
                    var glyphIndex = ReadU16(glyfSpan, p + 2);
                    p += 4;

                    // Components are queued in turn, so nested composites are resolved
                    // transitively.
                    if (keepGids.Add(glyphIndex))
                        queue.Enqueue(glyphIndex);

                    // Skip translation arguments
                    p += (flags & 0x0001) != 0 ? 4 : 2; // Arg1, Arg2 as int16 or int8
                    
                    // Skip scale/matrix arguments
                    if ((flags & 0x0008) != 0) p += 2; // Scale
                    else if ((flags & 0x0040) != 0) p += 4; // X/Y Scale
                    else if ((flags & 0x0080) != 0) p += 8; // 2x2 Matrix

                    // Example: flags 0x0021 means word arguments (4 bytes) and another record
                    // follows. Flag 0x0008 adds one 2-byte scale.
                    if ((flags & 0x0020) == 0) break; // MORE_COMPONENTS bit
                }
            }
        }

        // Reassemble Sparse glyf table and offset array
        using var sparseGlyf = new MemoryStream();
        var newLoca = new uint[NumGlyphs + 1];
        var currentOffset = 0u;

        // Every gid gets a loca entry. Dropped glyphs get a zero-length range. Example: keeping
        // {0, 5} makes entries 1 through 5 all equal the end of glyph 0.
        for (var i = 0; i < NumGlyphs; i++)
        {
            newLoca[i] = currentOffset;
            var gid = (ushort)i;
            if (keepGids.Contains(gid))
            {
                var start = _locaOffsets[gid];
                var end = _locaOffsets[gid + 1];
                // Each kept glyph is padded to a 4-byte boundary, so every written offset is a
                // multiple of 4.
                if (end > start && end <= glyfSpan.Length)
                {
                    var glyphSlice = glyfSpan.Slice((int)start, (int)(end - start));
                    sparseGlyf.Write(glyphSlice);
                    // Align to 4-byte boundary
                    while (sparseGlyf.Position % 4 != 0)
                        sparseGlyf.WriteByte(0);
                }
            }
            currentOffset = (uint)sparseGlyf.Position;
        }
        // The final entry is the total glyf length, which closes the last glyph's range.
        newLoca[NumGlyphs] = currentOffset;

        var newGlyfBytes = sparseGlyf.ToArray();

        // Serialize sparse loca as Long format (Format 1)
        var newLocaBytes = new byte[(NumGlyphs + 1) * 4];
        for (var i = 0; i <= NumGlyphs; i++)
            BinaryPrimitives.WriteUInt32BigEndian(newLocaBytes.AsSpan(i * 4, 4), newLoca[i]);

        // Build head/hhea/maxp/hmtx
        var headBytes = GetTableSpan("head").ToArray();
        // Zeroed so the head checksum and the whole-file sum in AssembleSfnt are computed with the
        // adjustment at 0, as the format requires.
        BinaryPrimitives.WriteUInt32BigEndian(headBytes.AsSpan(8, 4), 0); // checksumAdjustment
        BinaryPrimitives.WriteInt16BigEndian(headBytes.AsSpan(50, 2), 1); // Format = 1

        // A post table at version 3.0 carries no glyph names. The remaining header fields stay
        // zero.
        var postBytes = new byte[32];
        BinaryPrimitives.WriteUInt32BigEndian(postBytes.AsSpan(0, 4), 0x00030000); // version 3.0 fixed point

        // The ordinal sort puts directory records in ascending tag order, so "OS/2" sorts before
        // lowercase tags. hhea and hmtx are copied unchanged, which is consistent because gids
        // keep their positions.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["head"] = headBytes,
            ["hhea"] = GetTableSpan("hhea").ToArray(),
            ["maxp"] = GetTableSpan("maxp").ToArray(),
            ["hmtx"] = GetTableSpan("hmtx").ToArray(),
            ["loca"] = newLocaBytes,
            ["glyf"] = newGlyfBytes,
            ["post"] = postBytes
        };

        // Optional tables are copied only if the source has them. The "cvt " tag includes a
        // trailing space.
        if (_tables.ContainsKey("OS/2")) tables["OS/2"] = GetTableSpan("OS/2").ToArray();
        if (_tables.ContainsKey("cvt ")) tables["cvt "] = GetTableSpan("cvt ").ToArray();
        if (_tables.ContainsKey("fpgm")) tables["fpgm"] = GetTableSpan("fpgm").ToArray();
        if (_tables.ContainsKey("prep")) tables["prep"] = GetTableSpan("prep").ToArray();

        return AssembleSfnt(tables);
    }

    private static byte[] AssembleSfnt(SortedDictionary<string, byte[]> tables)
    {
        var numTables = (ushort)tables.Count;
        ushort searchRange = 0, entrySelector = 0, rangeShift;
        // Finds the largest power of two not above the table count. Example: 11 tables give p 8,
        // entrySelector 3, searchRange 128 and rangeShift 48.
        var p = 1;
        while (p * 2 <= numTables)
        {
            p *= 2;
            entrySelector++;
        }
        searchRange = (ushort)(p * 16);
        rangeShift = (ushort)(numTables * 16 - searchRange);

        // Compute sizes
        var dirLenPadded = 12 + numTables * 16;
        // Each table is padded to 4 bytes. The new array is zero-filled, so padding bytes are
        // zero.
        var totalSize = dirLenPadded;
        foreach (var t in tables.Values)
            totalSize += (t.Length + 3) & ~3;

        var buffer = new byte[totalSize];
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0, 4), 0x00010000); // sfntVersion
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4, 2), numTables);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(6, 2), searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(8, 2), entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(10, 2), rangeShift);

        var writeOffset = dirLenPadded;
        var dirOffset = 12;
        var headOffsetPos = -1;

        foreach (var kv in tables)
        {
            var tag = kv.Key;
            var data = kv.Value;

            // Write Tag
            Encoding.ASCII.GetBytes(tag.AsSpan(), buffer.AsSpan(dirOffset, 4));
            // Checksum
            var cs = CalcTableChecksum(data);
            // The checksum covers the unpadded data, which CalcTableChecksum pads with zeros
            // itself.
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(dirOffset + 4, 4), cs);
            // Offset
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(dirOffset + 8, 4), (uint)writeOffset);
            // Length
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(dirOffset + 12, 4), (uint)data.Length);

            Buffer.BlockCopy(data, 0, buffer, writeOffset, data.Length);
            if (tag == "head") headOffsetPos = writeOffset;

            dirOffset += 16;
            writeOffset += (data.Length + 3) & ~3;
        }

        // Rewrite head checksumAdjustment
        if (headOffsetPos >= 0)
        {
            // Sums the whole file while head's adjustment is still 0. Subtracting from 0xB1B0AFBA,
            // as the sfnt format defines, wraps in uint arithmetic.
            var fileChecksum = CalcTableChecksum(buffer);
            var adj = 0xB1B0AFBAU - fileChecksum;
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(headOffsetPos + 8, 4), adj);
        }

        return buffer;
    }

    /// <summary>
    /// Adds big-endian 32-bit words with wraparound. Example: for 5 bytes, the first four form one
    /// word and the fifth becomes the high byte of a zero-padded word.
    /// </summary>
    private static uint CalcTableChecksum(byte[] data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4)
            sum += BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i, 4));
        if (i < data.Length)
        {
            Span<byte> frag = stackalloc byte[4];
            data.AsSpan(i).CopyTo(frag);
            sum += BinaryPrimitives.ReadUInt32BigEndian(frag);
        }
        return sum;
    }

    private void ParseCmap()
    {
        var cmap = GetTableSpan("cmap");
        // A missing or truncated cmap leaves UnicodeToGid empty.
        if (cmap.Length < 4) return;

        var numSubtables = ReadU16(cmap, 2);
        int bestFormat12Offset = -1;
        int bestFormat4Offset = -1;

        for (var i = 0; i < numSubtables; i++)
        {
            // Encoding records follow the 4-byte cmap header at 8 bytes each: platform, encoding,
            // subtable offset.
            var offsetInRec = 4 + i * 8;
            if (offsetInRec + 8 > cmap.Length) break;

            var platformId = ReadU16(cmap, offsetInRec);
            var encodingId = ReadU16(cmap, offsetInRec + 2);
            var offset = (int)ReadU32(cmap, offsetInRec + 4);

            if (offset + 2 > cmap.Length) continue;
            var format = ReadU16(cmap, offset);

            // The last Windows full-Unicode format 12 subtable wins. For format 4, the first
            // Windows BMP or platform 0 subtable wins.
            if (platformId == 3 && encodingId == 10 && format == 12)
                bestFormat12Offset = offset;
            else if ((platformId == 3 && encodingId == 1) || platformId == 0)
            {
                if (format == 4 && bestFormat4Offset < 0)
                    bestFormat4Offset = offset;
            }
        }

        // Format 4 runs first so format 12 can overwrite it and add code points beyond U+FFFF.
        if (bestFormat4Offset >= 0)
            ParseCmapFormat4(cmap, bestFormat4Offset);
        if (bestFormat12Offset >= 0)
            ParseCmapFormat12(cmap, bestFormat12Offset);
    }

    /// <summary>
    /// The four segment arrays follow a 14-byte header, with a 2-byte pad after endCode. Example:
    /// segCountX2 8 puts endCode at off+14, startCode at off+24, idDelta at off+32 and
    /// idRangeOffset at off+40.
    /// </summary>
    private void ParseCmapFormat4(ReadOnlySpan<byte> cmap, int off)
    {
        var segCountX2 = ReadU16(cmap, off + 6);
        var segCount = segCountX2 / 2;
        var endCode = off + 14;
        var startCode = endCode + segCountX2 + 2;
        var idDelta = startCode + segCountX2;
        var idRange = idDelta + segCountX2;

        for (var i = 0; i < segCount; i++)
        {
            var end = ReadU16(cmap, endCode + i * 2);
            var start = ReadU16(cmap, startCode + i * 2);
            var delta = ReadI16(cmap, idDelta + i * 2);
            var rangeOffsetPos = idRange + i * 2;
            var rangeOffset = ReadU16(cmap, rangeOffsetPos);

            // The 0xFFFF segment terminates the table.
            if (start == 0xFFFF && end == 0xFFFF) break;

            for (int cp = start; cp <= end; cp++)
            {
                ushort gid;
                if (rangeOffset == 0)
                {
                    // The cast wraps modulo 65536, so cp 0x41 with delta -29 gives gid 36.
                    gid = (ushort)(cp + delta);
                }
                else
                {
                    // idRangeOffset counts bytes from its own slot, reaching into the glyph index
                    // array that follows it.
                    var ptr = rangeOffsetPos + rangeOffset + 2 * (cp - start);
                    if (ptr + 2 > cmap.Length) continue;
                    gid = ReadU16(cmap, ptr);
                    if (gid != 0)
                        gid = (ushort)(gid + delta);
                }

                // Glyph 0 means unmapped and is not stored, so MapCodepoint's fallback applies.
                if (gid != 0)
                    UnicodeToGid[cp] = gid;
            }
        }
    }

    private void ParseCmapFormat12(ReadOnlySpan<byte> cmap, int off)
    {
        // Groups start at 16, after format, reserved, length, language and numGroups. Each group
        // is 12 bytes.
        var numGroups = ReadU32(cmap, off + 12);
        var ptr = off + 16;
        for (uint i = 0; i < numGroups; i++)
        {
            if (ptr + 12 > cmap.Length) break;
            var startCharCode = ReadU32(cmap, ptr);
            var endCharCode = ReadU32(cmap, ptr + 4);
            var startGlyphId = ReadU32(cmap, ptr + 8);
            ptr += 12;

            for (var cp = startCharCode; cp <= endCharCode && cp <= 0x10FFFF; cp++)
            {
                var gid = startGlyphId + (cp - startCharCode);
                // Glyph 0 and indices at or past NumGlyphs are not stored.
                if (gid > 0 && gid < NumGlyphs)
                    UnicodeToGid[(int)cp] = (ushort)gid;
            }
        }
    }

    private ReadOnlySpan<byte> GetTableSpan(string tag)
    {
        // A missing table yields an empty span. ParseCmap and the optional-table checks rely on
        // this.
        if (!_tables.TryGetValue(tag, out var rec))
            return ReadOnlySpan<byte>.Empty;
        return _raw.AsSpan((int)rec.Offset, (int)rec.Length);
    }

    /// <summary>
    /// Big-endian readers. Slice throws when the requested bytes run past the span.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> b, int off) => BinaryPrimitives.ReadUInt16BigEndian(b.Slice(off, 2));
    private static short ReadI16(ReadOnlySpan<byte> b, int off) => BinaryPrimitives.ReadInt16BigEndian(b.Slice(off, 2));
    private static uint ReadU32(ReadOnlySpan<byte> b, int off) => BinaryPrimitives.ReadUInt32BigEndian(b.Slice(off, 4));
}

/*
 * Serializes an EditableDocument into a complete PDF byte array without an external PDF library.
 * WriteToBytes first gathers every code point per weight so that BuildSparseSubset embeds only the
 * glyphs it needs. LayoutAndDraw then flows paragraphs, tables and images onto fixed-margin pages,
 * writing content-stream operators into one PageStreamBuilder per output page. Each page's images
 * become image XObjects with an optional SMask, each page gets a Flate-compressed content stream,
 * and two Type0/Identity-H font groups are shared by all pages as F1 and F2. Object ids come from
 * one incrementing counter, and the finished map goes to PdfPageMutator.WritePdfContainer along
 * with the catalog and info ids.
 */
using System.Globalization;
using System.Text;
using System.Linq;
using Rpdf.Core.Model;

namespace Rpdf.Core.Pdf;

public static class PdfWriter
{
    /// <summary>
    /// RegularFont backs F1 and non-bold runs, and BoldFont backs F2 and bold runs. Each one loads
    /// on first use and is reused by every later call.
    /// </summary>
    private static readonly Lazy<TrueTypeFontData> RegularFont = new(
        () => TrueTypeFontData.LoadSystemFont(false));
    private static readonly Lazy<TrueTypeFontData> BoldFont = new(
        () => TrueTypeFontData.LoadSystemFont(true));
    /// <summary>
    /// One image ready for embedding. PdfName is its key in the page's XObject resources and must
    /// match the name used by the Do operator. RawStreamData is already encoded for Filter.
    /// AlphaStreamData, when set, is a Flate-compressed 8-bit gray mask with the same pixel size.
    /// </summary>
    private sealed class EmbeddedImageRef
    {
        public string PdfName = string.Empty;
        public int PixelWidth;
        public int PixelHeight;
        public byte[] RawStreamData = Array.Empty<byte>();
        public string Filter = "FlateDecode";
        public string ColorSpace = "DeviceRGB";
        public byte[]? AlphaStreamData;
    }
    /// <summary>
    /// An output page being built. Content-stream operators collect in Commands and the images they
    /// draw collect in Images. The default size is A4 in points.
    /// </summary>
    private sealed class PageStreamBuilder
    {
        public double WidthPt { get; init; } = 595.28;
        public double HeightPt { get; init; } = 841.89;
        public StringBuilder Commands { get; } = new();
        public List<EmbeddedImageRef> Images { get; } = new();
    }

    /// <summary>
    /// A run fragment that fits on one wrapped line. WidthPt is the summed advance of its
    /// characters at FontSize. It places the next piece and sets the underline length.
    /// </summary>
    private sealed class WrappedPiece {
        public TrueTypeFontData Font = null!;
        public string Text = string.Empty;
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public double FontSize;
        public uint ColorRgb;
        public double WidthPt;
    }

    /// <summary>
    /// MaxFontSize drives both line height and baseline position. An empty line falls back to 11
    /// pt, so blank lines still take vertical space.
    /// </summary>
    private sealed class WrappedLine {
        public List<WrappedPiece> Pieces { get; } = new();
        public double TotalWidthPt => Pieces.Sum(p => p.WidthPt);
        public double MaxFontSize => Pieces.Count > 0 ? Pieces.Max(p => p.FontSize) : 11.0;
    }

    /// <summary>
    /// 自行实现的 PDF 序列化：不依赖外部 PDF 库，
    /// 输出内嵌子集字体、自行生成交叉引用表的 PDF 字节流。
    /// </summary>
    public static byte[] WriteToBytes(EditableDocument doc)
    {
        // Both fonts are loaded even when only one weight occurs, because both font groups are
        // always written.
        var regFont = RegularFont.Value;
        var boldFont = BoldFont.Value;

        // 第一步：收集所有实际使用的字符，用于构建字体子集
        var regCodepoints = new HashSet<int> { 32 };
        var boldCodepoints = new HashSet<int> { 32 };
        CollectCodepoints(doc, regCodepoints, boldCodepoints);

        // gidToUni maps each subset glyph id back to its text. It feeds both the W width array and
        // the ToUnicode CMap.
        var regSubset = regFont.BuildSparseSubset(regCodepoints, out var regGidToUni);
        var boldSubset = boldFont.BuildSparseSubset(boldCodepoints, out var boldGidToUni);

        // 第二步：逐页排版，绘制段落、表格网格与图片 XObject
        var pagesList = LayoutAndDraw(doc, regFont, boldFont);
        // A document with no pages still produces one blank default-size page, so the page tree's
        // Kids array is never empty.
        if (pagesList.Count == 0)
        {
            pagesList.Add(new PageStreamBuilder());
        }

        // SortedDictionary keeps objects in ascending id order for the writer. Ids 1 and 2 are
        // reserved up front for the catalog and page-tree root, because every page dictionary
        // needs the root id as its Parent before the root itself can be built.
        var objects = new SortedDictionary<int, PdfObject>();
        int nextObjId = 1;
        int catalogId = nextObjId++;
        int pagesRootId = nextObjId++;

        // 第三步：构建 Identity-H 编码的 TrueType 复合字体字典组
        var regFontId = BuildType0FontObjects(nextObjId, regFont, regSubset, regGidToUni, out var regObjs, out nextObjId);
        var boldFontId = BuildType0FontObjects(nextObjId, boldFont, boldSubset, boldGidToUni, out var boldObjs, out nextObjId);

        // The two id ranges are disjoint, so these merges never overwrite each other.
        foreach (var kv in regObjs) objects[kv.Key] = kv.Value;
        foreach (var kv in boldObjs) objects[kv.Key] = kv.Value;

        var pageRefs = new List<PdfObject>();
        // Per page, ids are taken in this order: for each image an optional mask and then the
        // image, then the content stream, then the page dictionary.
        foreach (var pb in pagesList)
        {
            var xobjDict = new PdfDict();
            foreach (var img in pb.Images)
            {
                // 透明通道(SMask)使用独立的图像流
                int? maskId = null;
                if (img.AlphaStreamData != null)
                {
                    // The mask has the same pixel width and height as its image, with one 8-bit
                    // gray sample giving each pixel's opacity.
                    maskId = nextObjId++;
                    var maskDict = new PdfDict();
                    maskDict.Set("Type", new PdfName("XObject"));
                    maskDict.Set("Subtype", new PdfName("Image"));
                    maskDict.Set("Width", new PdfInt(img.PixelWidth));
                    maskDict.Set("Height", new PdfInt(img.PixelHeight));
                    maskDict.Set("ColorSpace", new PdfName("DeviceGray"));
                    maskDict.Set("BitsPerComponent", new PdfInt(8));
                    maskDict.Set("Filter", new PdfName("FlateDecode"));
                    objects[maskId.Value] = new PdfStream(maskDict, img.AlphaStreamData);
                }

                var imgId = nextObjId++;
                var imgDict = new PdfDict();
                imgDict.Set("Type", new PdfName("XObject"));
                imgDict.Set("Subtype", new PdfName("Image"));
                imgDict.Set("Width", new PdfInt(img.PixelWidth));
                imgDict.Set("Height", new PdfInt(img.PixelHeight));
                imgDict.Set("ColorSpace", new PdfName(img.ColorSpace));
                imgDict.Set("BitsPerComponent", new PdfInt(8));
                imgDict.Set("Filter", new PdfName(img.Filter));
                // SMask links the alpha stream, so viewers composite the colour data with
                // per-pixel transparency.
                if (maskId != null)
                {
                    imgDict.Set("SMask", new PdfRef(maskId.Value, 0));
                }
                objects[imgId] = new PdfStream(imgDict, img.RawStreamData);
                // The image is registered under the same name that the content stream's Do
                // operator uses, for example Im1.
                xobjDict.Set(img.PdfName, new PdfRef(imgId, 0));
            }

            // The operators hold only numbers, operator names, resource names and hex glyph codes,
            // so ASCII encoding is enough.
            var csBytes = PdfStreamCodec.FlateEncode(Encoding.ASCII.GetBytes(pb.Commands.ToString()));
            var contentId = nextObjId++;
            var csDict = new PdfDict();
            csDict.Set("Filter", new PdfName("FlateDecode"));
            objects[contentId] = new PdfStream(csDict, csBytes);

            // Every page references both fonts whether or not it uses them, so the F1 and F2 names
            // written by DrawWrappedLine always resolve.
            var fontsDict = new PdfDict();
            fontsDict.Set("F1", new PdfRef(regFontId, 0));
            fontsDict.Set("F2", new PdfRef(boldFontId, 0));
            
            var resDict = new PdfDict();
            resDict.Set("Font", fontsDict);
            // An XObject entry is written only when the page draws at least one prepared image.
            if (xobjDict.Entries.Count > 0)
            {
                resDict.Set("XObject", xobjDict);
            }

            var pageId = nextObjId++;
            var pageDict = new PdfDict();
            pageDict.Set("Type", new PdfName("Page"));
            pageDict.Set("Parent", new PdfRef(pagesRootId, 0));
            // MediaBox uses this page's own size, so output pages of different sizes can sit in
            // one file.
            pageDict.Set("MediaBox", new PdfArray(new List<PdfObject>
            {
                new PdfInt(0), new PdfInt(0),
                new PdfReal(pb.WidthPt), new PdfReal(pb.HeightPt)
            }));
            pageDict.Set("Resources", resDict);
            pageDict.Set("Contents", new PdfRef(contentId, 0));

            objects[pageId] = pageDict;
            pageRefs.Add(new PdfRef(pageId, 0));
        }

        // 元数据“信息(Info)”字典（以 UTF-16BE 存储标题与作者，支持中文）
        var infoId = nextObjId++;
        var infoDict = new PdfDict();
        // Title and Author are stored as BOM-prefixed UTF-16BE, so Chinese and other non-Latin
        // text is kept intact.
        infoDict.Set("Title", EncodeUtf16BePdfString(doc.Title));
        infoDict.Set("Author", EncodeUtf16BePdfString(doc.Author));
        infoDict.Set("Producer", EncodeUtf16BePdfString("Rpdf Pure Self-Developed Engine 1.0"));
        objects[infoId] = infoDict;

        // The catalog and page root fill their reserved ids only now, once every page id is known.
        var catalogDict = new PdfDict();
        catalogDict.Set("Type", new PdfName("Catalog"));
        catalogDict.Set("Pages", new PdfRef(pagesRootId, 0));
        objects[catalogId] = catalogDict;

        var pagesRootDict = new PdfDict();
        pagesRootDict.Set("Type", new PdfName("Pages"));
        pagesRootDict.Set("Kids", new PdfArray(pageRefs));
        pagesRootDict.Set("Count", new PdfInt(pageRefs.Count));
        objects[pagesRootId] = pagesRootDict;

        // 第四步：序列化全部对象与交叉引用表，写出 PDF 文件
        return PdfPageMutator.WritePdfContainer(objects, nextObjId, catalogId, infoId);
    }

    /// <summary>
    /// Prefixes the UTF-16BE text with the byte-order mark FE FF and marks the string as hex. For
    /// example, "A" becomes the bytes FE FF 00 41, and an empty text gives just FE FF.
    /// </summary>
    private static PdfString EncodeUtf16BePdfString(string text)
    {
        var beBytes = Encoding.BigEndianUnicode.GetBytes(text);
        var outBytes = new byte[beBytes.Length + 2];
        outBytes[0] = 0xFE;
        outBytes[1] = 0xFF;
        Buffer.BlockCopy(beBytes, 0, outBytes, 2, beBytes.Length);
        return new PdfString(outBytes, isHex: true);
    }

    /// <summary>
    /// Builds one Type0 composite font and its four supporting objects, taking five ids from
    /// startId in a fixed order: Type0 font, CIDFont, font descriptor, font file, ToUnicode stream.
    /// It returns the Type0 id and passes the next free id out through nextId. The objects go into
    /// objs, and the caller merges them into the shared map.
    /// </summary>
    private static int BuildType0FontObjects(
        int startId,
        TrueTypeFontData font,
        byte[] subsetTtf,
        Dictionary<ushort, string> gidToUni,
        out Dictionary<int, PdfObject> objs,
        out int nextId)
    {
        objs = new Dictionary<int, PdfObject>();
        int fontId = startId++;
        int descFontId = startId++;
        int fontDescriptorId = startId++;
        int fontFileId = startId++;
        int toUnicodeId = startId++;
        nextId = startId;

        // Length1 must be the uncompressed subset size, while the stream body holds the
        // Flate-compressed bytes.
        var compressedTtf = PdfStreamCodec.FlateEncode(subsetTtf);
        var ttfDict = new PdfDict();
        ttfDict.Set("Filter", new PdfName("FlateDecode"));
        ttfDict.Set("Length1", new PdfInt(subsetTtf.Length));
        objs[fontFileId] = new PdfStream(ttfDict, compressedTtf);

        // Font units are scaled to the 1000-unit glyph space. For example, with 2048 units per em,
        // an ascent of 1854 becomes round(1854 × 1000 / 2048) = 905.
        double scaleTo1000 = 1000.0 / font.UnitsPerEm;

        var descDict = new PdfDict();
        descDict.Set("Type", new PdfName("FontDescriptor"));
        // The same subset name is used for the descriptor, the CIDFont and the Type0 font.
        var subsetFontName = "RPAAAA+" + font.FontPostScriptName;
        descDict.Set("FontName", new PdfName(subsetFontName));
        // Flags 32 marks the font as nonsymbolic.
        descDict.Set("Flags", new PdfInt(32));
        descDict.Set("FontBBox", new PdfArray(new List<PdfObject>
        {
            new PdfInt((long)Math.Round(font.XMin * scaleTo1000)),
            new PdfInt((long)Math.Round(font.YMin * scaleTo1000)),
            new PdfInt((long)Math.Round(font.XMax * scaleTo1000)),
            new PdfInt((long)Math.Round(font.YMax * scaleTo1000))
        }));
        descDict.Set("ItalicAngle", new PdfInt(0));
        descDict.Set("Ascent", new PdfInt((long)Math.Round(font.Ascent * scaleTo1000)));
        descDict.Set("Descent", new PdfInt((long)Math.Round(font.Descent * scaleTo1000)));
        // CapHeight is derived as 85% of the scaled ascent. For example, the 1854-unit ascent
        // above gives round(769.5...) = 769.
        descDict.Set("CapHeight", new PdfInt((long)Math.Round(font.Ascent * scaleTo1000 * 0.85)));
        descDict.Set("StemV", new PdfInt(80));
        descDict.Set("FontFile2", new PdfRef(fontFileId, 0));
        objs[fontDescriptorId] = descDict;

        // W lists each used glyph id in ascending order, each followed by a one-element width
        // array in 1000-unit space. Glyphs not listed fall back to DW 1000.
        var wArr = new PdfArray();
        foreach (var gid in gidToUni.Keys.OrderBy(k => k))
        {
            wArr.Items.Add(new PdfInt(gid));
            wArr.Items.Add(new PdfArray(new List<PdfObject> { new PdfReal(font.GetWidthIn1000Em(gid)) }));
        }

        // Adobe/Identity/0, together with Identity-H and CIDToGIDMap Identity, makes each two-byte
        // code in a text string the glyph id itself. DrawWrappedLine writes exactly that.
        var cidSysDict = new PdfDict();
        cidSysDict.Set("Registry", new PdfString(Encoding.ASCII.GetBytes("Adobe"), false));
        cidSysDict.Set("Ordering", new PdfString(Encoding.ASCII.GetBytes("Identity"), false));
        cidSysDict.Set("Supplement", new PdfInt(0));

        var cidFontDict = new PdfDict();
        cidFontDict.Set("Type", new PdfName("Font"));
        cidFontDict.Set("Subtype", new PdfName("CIDFontType2"));
        cidFontDict.Set("BaseFont", new PdfName(subsetFontName));
        cidFontDict.Set("CIDSystemInfo", cidSysDict);
        cidFontDict.Set("FontDescriptor", new PdfRef(fontDescriptorId, 0));
        cidFontDict.Set("DW", new PdfInt(1000));
        cidFontDict.Set("W", wArr);
        cidFontDict.Set("CIDToGIDMap", new PdfName("Identity"));
        objs[descFontId] = cidFontDict;

        // ToUnicode maps each glyph id back to Unicode, so viewers can copy and search the text.
        var toUStream = BuildToUnicodeStream(gidToUni);
        var toUDict = new PdfDict();
        toUDict.Set("Filter", new PdfName("FlateDecode"));
        objs[toUnicodeId] = new PdfStream(toUDict, PdfStreamCodec.FlateEncode(toUStream));

        var type0Dict = new PdfDict();
        type0Dict.Set("Type", new PdfName("Font"));
        type0Dict.Set("Subtype", new PdfName("Type0"));
        type0Dict.Set("BaseFont", new PdfName(subsetFontName));
        type0Dict.Set("Encoding", new PdfName("Identity-H"));
        type0Dict.Set("DescendantFonts", new PdfArray(new List<PdfObject> { new PdfRef(descFontId, 0) }));
        type0Dict.Set("ToUnicode", new PdfRef(toUnicodeId, 0));
        objs[fontId] = type0Dict;

        return fontId;
    }

    /// <summary>
    /// Emits a ToUnicode CMap over a two-byte code space, with one bfchar entry per glyph. Entries
    /// are grouped into blocks of at most 100. For example, 250 glyphs give blocks of 100, 100 and
    /// 50.
    /// </summary>
    private static byte[] BuildToUnicodeStream(Dictionary<ushort, string> gidToUni)
    {
        var cmap = new StringBuilder();
        cmap.AppendLine("/CIDInit /ProcSet findresource begin");
        cmap.AppendLine("12 dict begin");
        cmap.AppendLine("begincmap");
        cmap.AppendLine("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def");
        cmap.AppendLine("/CMapName /Adobe-Identity-UCS def");
        cmap.AppendLine("/CMapType 2 def");
        cmap.AppendLine("1 begincodespacerange");
        cmap.AppendLine("<0000> <FFFF>");
        cmap.AppendLine("endcodespacerange");

        // Sorting by glyph id makes the entries ascending and the output repeatable.
        var list = gidToUni.OrderBy(k => k.Key).ToList();
        for (int j = 0; j < list.Count; j += 100)
        {
            int n = Math.Min(100, list.Count - j);
            cmap.AppendLine($"{n} beginbfchar");
            for (int l = 0; l < n; l++)
            {
                var entry = list[j + l];
                // The destination may be several UTF-16 units. A character outside the BMP yields
                // four bytes, for example U+1F600 becomes D83DDE00.
                var uniBeBytes = Encoding.BigEndianUnicode.GetBytes(entry.Value);
                cmap.Append('<').Append(entry.Key.ToString("X4", CultureInfo.InvariantCulture)).Append("> <");
                cmap.Append(Convert.ToHexString(uniBeBytes)).AppendLine(">");
            }
            cmap.AppendLine("endbfchar");
        }
        cmap.AppendLine("endcmap");
        cmap.AppendLine("CMapName currentdict /CMap defineresource pop");
        cmap.AppendLine("end");
        cmap.AppendLine("end");
        // Everything appended is ASCII because glyph ids and text are hex-encoded.
        return Encoding.ASCII.GetBytes(cmap.ToString());
    }

    /// <summary>
    /// Walks every paragraph, including those inside table cells. Each Unicode scalar value goes
    /// into the bold set for bold runs and the regular set otherwise, matching the font choice made
    /// later in WrapParagraph. Image blocks add nothing.
    /// </summary>
    private static void CollectCodepoints(EditableDocument doc, HashSet<int> reg, HashSet<int> bold)
    {
        void CollectRuns(IEnumerable<TextRun> runs)
        {
            foreach (var r in runs)
            {
                var set = r.Bold ? bold : reg;
                // EnumerateRunes joins surrogate pairs, so a character outside the BMP counts as
                // one code point.
                foreach (var rune in r.Text.EnumerateRunes())
                {
                    set.Add(rune.Value);
                }
            }
        }

        foreach (var page in doc.Pages)
        {
            foreach (var block in page.Blocks)
            {
                if (block is ParagraphBlock pb) CollectRuns(pb.Runs);
                else if (block is TableBlock tb)
                {
                    foreach (var row in tb.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            foreach (var p in cell.Paragraphs) CollectRuns(p.Runs);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lays out each document page on its own. Blocks flow down from a 54 pt top margin, with a
    /// cursor measured from the top edge. A new output page of the same size begins when the next
    /// line, table row or image would cross the bottom margin, so one document page can yield
    /// several output pages. Positions convert to PDF's bottom-up coordinates at draw time by
    /// subtracting from the page height.
    /// </summary>
    private static List<PageStreamBuilder> LayoutAndDraw(EditableDocument doc, TrueTypeFontData regFont, TrueTypeFontData boldFont)
    {
        var pages = new List<PageStreamBuilder>();

        foreach (var edPage in doc.Pages)
        {
            // A size of 100 pt or less is treated as missing and replaced by the A4 dimension.
            var pageW = edPage.WidthPt > 100 ? edPage.WidthPt : 595.28;
            var pageH = edPage.HeightPt > 100 ? edPage.HeightPt : 841.89;
            var marginLPt = 54.0;
            var marginRPt = pageW - 54.0;
            // Text width is the page width minus two 54 pt margins, never below 100. For example,
            // A4 gives 595.28 − 108 = 487.28 pt.
            var marginWidth = Math.Max(100.0, marginRPt - marginLPt);
            const double marginTop = 54.0;
            const double marginBottom = 52.0;

            var curPage = NewPage();
            double cursorTopY;
            // NewPage appends to pages at once, so output order follows creation order.
            PageStreamBuilder NewPage()
            {
                var np = new PageStreamBuilder { WidthPt = pageW, HeightPt = pageH };
                pages.Add(np);
                return np;
            }
            // A break happens only if the item would pass the bottom margin and the cursor is more
            // than 5 pt below the top margin. An item taller than the usable height therefore
            // overflows the fresh page instead of leaving a blank page behind.
            void EnsureSpace(double neededH)
            {
                if (cursorTopY + neededH > pageH - marginBottom && cursorTopY > marginTop + 5)
                {
                    curPage = NewPage();
                    cursorTopY = marginTop;
                }
            }
            cursorTopY = marginTop;
            // Image names restart at Im1 for each document page but keep counting across the
            // output pages it spans. Names are therefore unique within each output page's
            // resources.
            int imgCounter = 1;

            foreach (var block in edPage.Blocks)
            {
                if (block is ParagraphBlock para)
                {
                    cursorTopY += para.SpaceBeforePt;
                    var lines = WrapParagraph(para, marginWidth, regFont, boldFont);
                    foreach (var l in lines)
                    {
                        // Line height is the largest font size on the line times the paragraph
                        // multiplier, clamped to 1.05–2.0. For example, 12 pt text at multiplier
                        // 1.5 takes 18 pt, and at 1.0 it takes 12.6 pt.
                        var lineH = l.MaxFontSize * Math.Clamp(para.LineHeightMultiplier, 1.05, 2.0);
                        EnsureSpace(lineH);

                        var lineStartX = marginLPt;
                        if (para.Alignment == DocAlignment.Center)
                        {
                            // Centre and right alignment use the free width, floored at zero, so
                            // an over-wide line starts at the left margin.
                            lineStartX = marginLPt + Math.Max(0.0, (marginWidth - l.TotalWidthPt) * 0.5);
                        }
                        else if (para.Alignment == DocAlignment.Right)
                        {
                            lineStartX = marginLPt + Math.Max(0.0, marginWidth - l.TotalWidthPt);
                        }

                        // The baseline sits 0.85 × font size below the line top, then is flipped
                        // to bottom-up coordinates. For example, on A4 with the cursor at 54 and
                        // 12 pt text, y = 841.89 − (54 + 10.2) = 777.69.
                        var drawBaselineY = pageH - (cursorTopY + l.MaxFontSize * 0.85);
                        DrawWrappedLine(curPage.Commands, l, lineStartX, drawBaselineY);
                        cursorTopY += lineH;
                    }
                    cursorTopY += para.SpaceAfterPt;
                }
                else if (block is TableBlock tb && tb.Rows.Count > 0)
                {
                    // The column count comes from the widest row. Shorter rows are padded with
                    // blank cells below.
                    int colCount = tb.Rows.Max(r => r.Cells.Count);
                    // Rows.Count > 0 was checked above, so Max does not throw. Zero columns occur
                    // only when every row has no cells.
                    if (colCount <= 0) continue;

                    var colWidths = ComputeColumnWidths(tb, colCount, marginWidth);
                    cursorTopY += 4.0; // 表格上方微小垫平

                    foreach (var rowData in tb.Rows)
                    {
                        var rowCells = new List<List<WrappedLine>>(colCount);
                        // Each row is at least 22 pt tall. A cell needs 10 pt of padding plus 1.25
                        // × font size per wrapped line. For example, two 11 pt lines need 10 +
                        // 27.5 = 37.5 pt.
                        double maxRowH = 22.0;
                        for (int c = 0; c < colCount; c++)
                        {
                            // Cell text wraps inside 6 pt of padding on each side, but the wrap
                            // width never drops below 20 pt.
                            double cellInnerW = Math.Max(20.0, colWidths[c] - 12.0);
                            var lines = new List<WrappedLine>();
                            if (c < rowData.Cells.Count)
                            {
                                var cellData = rowData.Cells[c];
                                foreach (var p in cellData.Paragraphs)
                                {
                                    lines.AddRange(WrapParagraph(p, cellInnerW, regFont, boldFont));
                                }
                            }
                            // Empty or missing cells still get one blank line, so rowCells holds
                            // an entry for every column.
                            if (lines.Count == 0) lines.Add(new WrappedLine());
                            rowCells.Add(lines);

                            double synthRowH = 10.0 + lines.Sum(l => l.MaxFontSize * 1.25);
                            if (synthRowH > maxRowH) maxRowH = synthRowH;
                        }

                        // The page-break check runs once per row, so a row is never split across
                        // pages.
                        EnsureSpace(maxRowH);

                        // 绘制矩形网格单元格并填充文字
                        var cellStartX = marginLPt;
                        // This is the bottom of the row rectangle in PDF coordinates, shared by
                        // the fill and the border.
                        var cellBottomY = pageH - cursorTopY - maxRowH;
                        
                        for (int c = 0; c < colCount; c++)
                        {
                            var colW = colWidths[c];
                            var bgCol = c < rowData.Cells.Count ? rowData.Cells[c].BackgroundRgb : null;
                            // Header rows without an explicit colour get the default header fill.
                            if (bgCol == null && rowData.IsHeader)
                            {
                                bgCol = 0xEAE6DF;
                            }

                            // The fill is drawn before the border and the text, so it never covers
                            // them.
                            if (bgCol is { } c0)
                            {
                                SetFillRgb(curPage.Commands, c0);
                                curPage.Commands.AppendLine(FormattableString.Invariant(
                                    $"{cellStartX:0.##} {cellBottomY:0.##} {colW:0.##} {maxRowH:0.##} re f"));
                            }

                            // Borders are 0.6 pt wide in a fixed stroke colour.
                            curPage.Commands.AppendLine("0.6 w 0.80 0.78 0.74 RG");
                            curPage.Commands.AppendLine(FormattableString.Invariant(
                                $"{cellStartX:0.##} {cellBottomY:0.##} {colW:0.##} {maxRowH:0.##} re S"));

                            // Cell text starts 5 pt below the row top and 6 pt in from the cell's
                            // left edge.
                            var textCursorY = cursorTopY + 5.0;
                            foreach (var l in rowCells[c])
                            {
                                var lineH = l.MaxFontSize * 1.25;
                                var drawBaselineY = pageH - (textCursorY + l.MaxFontSize * 0.85);
                                DrawWrappedLine(curPage.Commands, l, cellStartX + 6.0, drawBaselineY);
                                textCursorY += lineH;
                            }
                            cellStartX += colW;
                        }
                        cursorTopY += maxRowH;
                    }
                    // An 8 pt gap follows each table.
                    cursorTopY += 8.0;
                }
                else if (block is ImageBlock imgBlock && imgBlock.ImageBytes.Length > 0)
                {
                    // imgCounter advances even when preparation fails, which leaves a gap in the
                    // names.
                    var imgRef = PrepareImage(imgBlock, $"Im{imgCounter++}");
                    if (imgRef != null)
                    {
                        // Sizes of 4 pt or less are derived. Width comes from pixels at 0.75 pt
                        // each, capped at the text width. Height follows the pixel aspect ratio.
                        // For example, 800×600 pixels on A4 give min(487.28, 600) = 487.28 pt wide
                        // and 365.46 pt high.
                        var wPt = imgBlock.WidthPt > 4.0 ? imgBlock.WidthPt : Math.Min(marginWidth, imgRef.PixelWidth * 0.75);
                        var hPt = imgBlock.HeightPt > 4.0 ? imgBlock.HeightPt : (wPt * imgRef.PixelHeight / Math.Max(1, imgRef.PixelWidth));

                        // An explicit width beyond the text width is scaled down together with its
                        // height, keeping the aspect ratio.
                        if (wPt > marginWidth)
                        {
                            var scale = marginWidth / wPt;
                            wPt *= scale;
                            hPt *= scale;
                        }

                        // The break check reserves 8 pt beyond the image, and the cursor then
                        // advances 10 pt past it.
                        EnsureSpace(hPt + 8.0);
                        curPage.Images.Add(imgRef);
                        var imgX = marginLPt;
                        if (imgBlock.Alignment == DocAlignment.Center) imgX = marginLPt + (marginWidth - wPt) * 0.5;
                        else if (imgBlock.Alignment == DocAlignment.Right) imgX = marginLPt + (marginWidth - wPt);

                        // The cm operator maps the unit image square onto a wPt × hPt box whose
                        // lower-left corner is (imgX, imgY). q/Q keep that transform from
                        // affecting later drawing.
                        var imgY = pageH - (cursorTopY + hPt);
                        curPage.Commands.AppendLine(FormattableString.Invariant(
                            $"q {wPt:0.##} 0 0 {hPt:0.##} {imgX:0.##} {imgY:0.##} cm /{imgRef.PdfName} Do Q"));

                        cursorTopY += hPt + 10.0;
                    }
                }
            }
        }

        return pages;
    }

    /// <summary>
    /// When at least colCount declared widths exist and the first colCount sum to more than 10 pt,
    /// they are scaled to fill totalWidth. Otherwise the width is split evenly. For example,
    /// declared widths 100 and 300 over 487.28 give 121.82 and 365.46. Extra declared widths are
    /// ignored.
    /// </summary>
    private static List<double> ComputeColumnWidths(TableBlock table, int colCount, double totalWidth)
    {
        var weights = new List<double>(colCount);
        if (table.ColumnWidthsPt.Count >= colCount && table.ColumnWidthsPt.Take(colCount).Sum() > 10.0)
        {
            double sum = table.ColumnWidthsPt.Take(colCount).Sum();
            double factor = totalWidth / sum;
            for (int i = 0; i < colCount; i++)
            {
                weights.Add(table.ColumnWidthsPt[i] * factor);
            }
        }
        else
        {
            double evenW = totalWidth / colCount;
            for (int i = 0; i < colCount; i++) weights.Add(evenW);
        }
        return weights;
    }

    /// <summary>
    /// Greedy character-level wrapping. Each character's advance at the run's clamped size is added
    /// to the line, and the line breaks before any character that would push it past maxWidth.
    /// Consecutive characters of one run on one line form a single piece, so a line holds one or
    /// more separately styled pieces. Breaks can fall inside a word, since no word boundaries are
    /// checked.
    /// </summary>
    private static List<WrappedLine> WrapParagraph(ParagraphBlock para, double maxWidth, TrueTypeFontData regFont, TrueTypeFontData boldFont)
    {
        var lines = new List<WrappedLine>();
        var curLine = new WrappedLine();
        double curLineWidth = 0;

        foreach (var run in para.Runs)
        {
            var font = run.Bold ? boldFont : regFont;
            // Font size is clamped to 6–72 pt for both measuring and drawing.
            double fs = Math.Clamp(run.FontSizePt, 6.0, 72.0);
            // CRLF and lone CR are normalised to LF, so each becomes exactly one forced break.
            var txt = run.Text.Replace("\r\n", "\n").Replace('\r', '\n');

            var segBuf = new StringBuilder();
            double segW = 0;
            // FlushSeg turns the pending text into a piece on the current line, capturing this
            // run's font and style. It runs before every line change and at the end of each run.
            void FlushSeg()
            {
                if (segBuf.Length == 0) return;
                curLine.Pieces.Add(new WrappedPiece
                {
                    Text = segBuf.ToString(),
                    Font = font,
                    Bold = run.Bold,
                    Italic = run.Italic,
                    Underline = run.Underline,
                    FontSize = fs,
                    ColorRgb = run.ColorRgb,
                    WidthPt = segW
                });
                segBuf.Clear();
                segW = 0;
            }

            foreach (var r in txt.EnumerateRunes())
            {
                if (r.Value == '\n')
                {
                    FlushSeg();
                    lines.Add(curLine);
                    curLine = new WrappedLine();
                    curLineWidth = 0;
                    continue;
                }

                var glyph = font.MapCodepoint(r.Value);
                // This is the advance in points. For example, a 500-unit glyph at 12 pt is 6 pt.
                var charW = font.GetWidthIn1000Em(glyph) * fs / 1000.0;

                // A break happens only when the line already holds something. A single character
                // wider than maxWidth therefore still gets placed, alone on its line, instead of
                // producing an empty line.
                if (curLineWidth + charW > maxWidth && (curLine.Pieces.Count > 0 || segBuf.Length > 0))
                {
                    FlushSeg();
                    lines.Add(curLine);
                    curLine = new WrappedLine();
                    curLineWidth = 0;
                }

                segBuf.Append(r.ToString());
                segW += charW;
                curLineWidth += charW;
            }
            FlushSeg();
        }

        // Keeps the trailing partial line. A paragraph with no text returns one empty line, so it
        // still takes height. Text ending in a newline adds no extra empty line after it.
        if (curLine.Pieces.Count > 0 || lines.Count == 0)
        {
            lines.Add(curLine);
        }

        return lines;
    }

    /// <summary>
    /// Draws each piece in its own BT/ET block with an absolute text matrix. The x position
    /// advances by each piece's measured WidthPt, so the next piece's position is that running sum.
    /// </summary>
    private static void DrawWrappedLine(StringBuilder sb, WrappedLine line, double startX, double baselineY)
    {
        double curX = startX;
        foreach (var piece in line.Pieces)
        {
            if (string.IsNullOrEmpty(piece.Text)) continue;

            sb.AppendLine("BT");
            // F2 and F1 are the names that every page's resources give to the bold and regular
            // fonts.
            var fStr = piece.Bold ? "F2" : "F1";
            sb.AppendLine(FormattableString.Invariant($"/{fStr} {piece.FontSize:0.##} Tf"));
            SetFillRgb(sb, piece.ColorRgb);

            // 斜体：通过文本矩阵的倾斜分量 (c = 0.24) 模拟
            double skewX = piece.Italic ? 0.24 : 0.0;
            // The third matrix entry shears x by y. For example, 0.24 slants glyph tops right by
            // about 13.5 degrees.
            sb.AppendLine(FormattableString.Invariant($"1 0 {skewX:0.##} 1 {curX:0.##} {baselineY:0.##} Tm"));

            // Each character is written as its glyph id in four hex digits, matching Identity-H
            // and the subset's glyph ids. For example, glyph 36 becomes 0024.
            sb.Append('<');
            foreach (var r in piece.Text.EnumerateRunes())
            {
                var gidCode = piece.Font.MapCodepoint(r.Value);
                sb.Append(gidCode.ToString("X4", CultureInfo.InvariantCulture));
            }
            sb.AppendLine("> Tj");
            sb.AppendLine("ET");

            // 连贯的下划线线段补强
            if (piece.Underline)
            {
                // The underline sits max(1.2, 0.12 × size) below the baseline, for example 1.44 pt
                // at 12 pt, and spans the piece width.
                double lineY = baselineY - Math.Max(1.2, piece.FontSize * 0.12);
                SetStrokeRgb(sb, piece.ColorRgb);
                sb.AppendLine(FormattableString.Invariant($"0.7 w {curX:0.##} {lineY:0.##} m {curX + piece.WidthPt:0.##} {lineY:0.##} l S"));
            }

            curX += piece.WidthPt;
        }
    }

    /// <summary>
    /// Splits a 0xRRGGBB value into 0–1 components for the rg fill operator. For example, 0xFF8000
    /// gives 1 0.502 0.
    /// </summary>
    private static void SetFillRgb(StringBuilder sb, uint rgb)
    {
        double r = ((rgb >> 16) & 0xFF) / 255.0;
        double g = ((rgb >> 8) & 0xFF) / 255.0;
        double b = (rgb & 0xFF) / 255.0;
        sb.AppendLine(FormattableString.Invariant($"{r:0.###} {g:0.###} {b:0.###} rg"));
    }

    /// <summary>
    /// Same conversion as SetFillRgb, but written with RG to set the stroking colour.
    /// </summary>
    private static void SetStrokeRgb(StringBuilder sb, uint rgb)
    {
        double r = ((rgb >> 16) & 0xFF) / 255.0;
        double g = ((rgb >> 8) & 0xFF) / 255.0;
        double b = (rgb & 0xFF) / 255.0;
        sb.AppendLine(FormattableString.Invariant($"{r:0.###} {g:0.###} {b:0.###} RG"));
    }
    /// <summary>
    /// Returns null for input shorter than 8 bytes, for formats other than PNG and JPEG, or when
    /// the decoder rejects the file. The caller then skips the block.
    /// </summary>
    private static EmbeddedImageRef? PrepareImage(ImageBlock img, string pdfName)
    {
        var data = img.ImageBytes;
        if (data.Length < 8) return null;

        // PNG：解码为 RGB 数据，并分离出可选的 Alpha 通道
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
        {
            // Decoded PNG pixels are stored as raw 8-bit RGB and Flate-compressed with no
            // predictor.
            if (TryDecodePngToRgbAndAlpha(data, out int w, out int h, out var rgb, out var alpha))
            {
                return new EmbeddedImageRef
                {
                    PdfName = pdfName,
                    PixelWidth = w,
                    PixelHeight = h,
                    ColorSpace = "DeviceRGB",
                    Filter = "FlateDecode",
                    RawStreamData = PdfStreamCodec.FlateEncode(rgb),
                    AlphaStreamData = alpha != null ? PdfStreamCodec.FlateEncode(alpha) : null
                };
            }
        }
        else if (data[0] == 0xFF && data[1] == 0xD8)
        {
            // JPEG data is embedded unchanged under DCTDecode. Only its size and component count
            // are read, so one component maps to DeviceGray, four to DeviceCMYK and anything else
            // to DeviceRGB.
            if (TryReadJpegSize(data, out int jw, out int jh, out int comps))
            {
                return new EmbeddedImageRef
                {
                    PdfName = pdfName,
                    PixelWidth = jw,
                    PixelHeight = jh,
                    ColorSpace = comps switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" },
                    Filter = "DCTDecode",
                    RawStreamData = data,
                    AlphaStreamData = null
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Scans marker segments after the first two bytes. Non-FF bytes and standalone markers are
    /// stepped over, other segments are skipped by 2 plus their length, and the first SOF0–SOF2
    /// header supplies the result.
    /// </summary>
    private static bool TryReadJpegSize(byte[] data, out int width, out int height, out int components)
    {
        width = height = components = 0;
        int i = 2;
        while (i + 4 < data.Length)
        {
            // Bytes that are not FF are skipped one at a time until a marker is found.
            if (data[i] != 0xFF) { i++; continue; }
            byte marker = data[i + 1];
            if (marker == 0xD8 || marker == 0xD9 || marker == 0x00) { i += 2; continue; }
            if (i + 4 > data.Length) break;

            // SOF0~SOF2 帧头：读取宽高与颜色分量数
            int len = (data[i + 2] << 8) | data[i + 3];
            if ((marker >= 0xC0 && marker <= 0xC2) && i + 9 < data.Length)
            {
                // In the frame header, the byte after the length is the precision. Height and
                // width follow as big-endian 16-bit values, then the component count.
                height = (data[i + 5] << 8) | data[i + 6];
                width = (data[i + 7] << 8) | data[i + 8];
                components = data[i + 9];
                return width > 0 && height > 0;
            }
            // 动态包容畸形 JPEG 长度
            if (len < 2) len = 2;
            i += 2 + len;
        }
        return false;
    }

    /// <summary>
    /// Parses PNG chunks, inflates the joined IDAT data, reverses the per-row filters, and converts
    /// the result to 8-bit RGB plus an optional alpha plane. Grayscale, RGB, indexed,
    /// grayscale-alpha and RGBA at 8 bits per sample are handled. Any other type returns false.
    /// </summary>
    private static bool TryDecodePngToRgbAndAlpha(
        byte[] png, out int width, out int height, out byte[] rgb, out byte[]? alpha)
    {
        width = height = 0;
        rgb = Array.Empty<byte>();
        alpha = null;

        // Chunk parsing starts after the 8-byte signature. Each chunk has a 4-byte length, a
        // 4-byte type, its data and a 4-byte CRC; the CRC is skipped, not checked.
        int p = 8;
        byte colorType = 2;
        byte bitDepth = 8;
        byte interlace = 0;
        byte[]? palette = null;

        using var idat = new MemoryStream();
        while (p + 12 <= png.Length)
        {
            int cLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p, 4));
            string typeStr = Encoding.ASCII.GetString(png, p + 4, 4);
            int dataOffset = p + 8;
            // A negative length, or one running past the buffer, stops parsing instead of reading
            // out of range.
            if (cLen < 0 || cLen > png.Length - dataOffset) break;

            if (typeStr == "IHDR" && cLen >= 13)
            {
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(dataOffset, 4));
                height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(dataOffset + 4, 4));
                bitDepth = png[dataOffset + 8];
                colorType = png[dataOffset + 9];
                interlace = png[dataOffset + 12];
            }
            else if (typeStr == "PLTE")
            {
                palette = new byte[cLen];
                Buffer.BlockCopy(png, dataOffset, palette, 0, cLen);
            }
            else if (typeStr == "IDAT")
            {
                // IDAT chunks are joined in order because together they form one zlib stream.
                idat.Write(png, dataOffset, cLen);
            }
            else if (typeStr == "IEND")
            {
                break;
            }
            p = dataOffset + cLen + 4;
        }

        if (width <= 0 || height <= 0) return false;
        // Only 8 bits per sample is handled. At 8 bits each sample is one byte, and both the
        // unfilter and the pixel loops below depend on that. They also read the scanlines in
        // order, so an Adam7-interlaced image, stored as seven passes, is not handled either.
        if (bitDepth != 8 || interlace != 0 || idat.Length == 0) return false;

        // These are bytes per pixel at 8 bits per sample. The filters' left neighbour lies bpp
        // bytes back.
        int bpp = colorType switch
        {
            0 => 1, // Grayscale
            2 => 3, // RGB
            3 => 1, // Indexed
            4 => 2, // GrayscaleAlpha
            6 => 4, // RGBA
            _ => 0
        };
        if (bpp == 0) return false;

        // Sizes are computed as long so overflow is caught before allocating. For example,
        // 1000×1000 RGBA needs (4000 + 1) × 1000 = 4,001,000 raw bytes, since each row carries one
        // filter-type byte.
        long rowLenLong = (long)width * bpp;
        long strideLong = rowLenLong + 1;
        long rawNeeded = strideLong * height;
        long pixelCount = (long)width * height;
        if (rawNeeded > Array.MaxLength || pixelCount * Math.Max(bpp, 3) > Array.MaxLength) return false;

        byte[] raw;
        using (var ms = new MemoryStream(idat.ToArray()))
        using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionMode.Decompress))
        using (var outMs = new MemoryStream())
        {
            var buf = new byte[81920];
            int n;
            // Inflation stops once rawNeeded bytes exist, so extra compressed data cannot grow the
            // buffer further.
            while (outMs.Length < rawNeeded &&
                   (n = z.Read(buf, 0, (int)Math.Min(buf.Length, rawNeeded - outMs.Length))) > 0)
            {
                outMs.Write(buf, 0, n);
            }
            raw = outMs.ToArray();
        }

        int rowLen = (int)rowLenLong;
        int stride = (int)strideLong;
        // If inflation yields fewer bytes than the rows need, the image is rejected.
        if (raw.Length < rawNeeded) return false;

        var filtered = new byte[width * height * bpp];
        // prevRow starts as zeros, so the first row sees an all-zero row above it.
        var prevRow = new byte[rowLen];

        for (int y = 0; y < height; y++)
        {
            byte ft = raw[y * stride];
            int off = y * stride + 1;
            int dst = y * rowLen;

            for (int x = 0; x < rowLen; x++)
            {
                byte rawByte = raw[off + x];
                byte left = x >= bpp ? filtered[dst + x - bpp] : (byte)0;
                byte up = prevRow[x];
                byte upLeft = x >= bpp ? prevRow[x - bpp] : (byte)0;

                // Filter types 0–4 are None, Sub, Up, Average and Paeth. Byte casts wrap the sum
                // mod 256. Average adds the floor of (left + up) / 2, computed in int before
                // wrapping.
                byte val = ft switch
                {
                    0 => rawByte,
                    1 => (byte)(rawByte + left),
                    2 => (byte)(rawByte + up),
                    3 => (byte)(rawByte + (left + up) / 2),
                    4 => (byte)(rawByte + Paeth(left, up, upLeft)),
                    _ => rawByte
                };
                filtered[dst + x] = val;
            }
            // The rebuilt row becomes the "up" row for the next one.
            Buffer.BlockCopy(filtered, dst, prevRow, 0, rowLen);
        }

        rgb = new byte[width * height * 3];
        // Only grayscale-alpha and RGBA get an alpha plane. Other types leave alpha null, so no
        // SMask is written.
        if (colorType == 4 || colorType == 6) alpha = new byte[width * height];

        for (int px = 0; px < width * height; px++)
        {
            switch (colorType)
            {
                case 0:
                {
                    rgb[px * 3] = rgb[px * 3 + 1] = rgb[px * 3 + 2] = filtered[px];
                    break;
                }
                case 2:
                {
                    rgb[px * 3] = filtered[px * 3];
                    rgb[px * 3 + 1] = filtered[px * 3 + 1];
                    rgb[px * 3 + 2] = filtered[px * 3 + 2];
                    break;
                }
                case 3:
                {
                    // Without a palette, or with an index past its end, the pixel stays zero,
                    // which is black.
                    if (palette == null) break;
                    // Palette entries are 3 bytes each, so index 5 reads bytes 15–17.
                    int pi = filtered[px] * 3;
                    if (pi + 2 < palette.Length)
                    {
                        rgb[px * 3] = palette[pi];
                        rgb[px * 3 + 1] = palette[pi + 1];
                        rgb[px * 3 + 2] = palette[pi + 2];
                    }
                    break;
                }
                case 4:
                {
                    byte g = filtered[px * 2];
                    rgb[px * 3] = rgb[px * 3 + 1] = rgb[px * 3 + 2] = g;
                    alpha![px] = filtered[px * 2 + 1];
                    break;
                }
                case 6:
                {
                    rgb[px * 3] = filtered[px * 4];
                    rgb[px * 3 + 1] = filtered[px * 4 + 1];
                    rgb[px * 3 + 2] = filtered[px * 4 + 2];
                    alpha![px] = filtered[px * 4 + 3];
                    break;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns whichever of a (left), b (up) or c (upper-left) is closest to a + b − c, preferring
    /// a, then b, on ties. For example, a=10, b=20, c=15 give p=15 and distances 5, 5 and 0, so c
    /// is chosen.
    /// </summary>
    private static byte Paeth(int a, int b, int c)
    {
        int pVal = a + b - c;
        int pa = Math.Abs(pVal - a), pb = Math.Abs(pVal - b), pc = Math.Abs(pVal - c);
        if (pa <= pb && pa <= pc) return (byte)a;
        if (pb <= pc) return (byte)b;
        return (byte)c;
    }
}

/*
 * Rebuilds a PDF with some pages removed and, optionally, some page rotations replaced.
 * DeleteAndRotatePages parses the source and gives objects fresh sequential numbers: 1 for the
 * catalog, 2 for the page tree, then the kept pages, one shared null object, and then objects as
 * they are reached. Each kept page, and everything it reaches, is deep-copied through
 * CloneAndRemap with every reference renumbered and queued. The queue is sorted by id and passed
 * to WritePdfContainer, which writes the header, the object bodies, a classic xref table and the
 * trailer, using WritePdfObject and WriteName for each value. Only objects reached from kept pages
 * or the Info dictionary are copied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Rpdf.Core.Pdf;

/// <summary>
/// 页面级编辑器：删除页面、修改旋转角度的真正写入。
/// 使用 PdfDocumentParser 解析后，克隆保留的页面子树并用新的交叉引用表重写整份 PDF。
/// </summary>
public static class PdfPageMutator
{
    /// <summary>
    /// 按照 0 基下标列表删除页面，并（可选）覆盖指定页面的 /Rotate 值。
    /// 最后以重映射引用的方式重建文档。
    /// </summary>
    public static byte[] DeleteAndRotatePages(byte[] sourcePdf,
        IReadOnlySet<int> zeroBasedPagesToDelete,
        IReadOnlyDictionary<int, int>? rotationOverrides = null)
    {
        var parser = PdfDocumentParser.Parse(sourcePdf);
        // Fails before any renumbering when the parser finds no pages.
        if (parser.Pages.Count == 0) throw new InvalidOperationException("PDF 文档不包含有效页面。");

        var remaining = new List<PdfPageNode>();
        for (var i = 0; i < parser.Pages.Count; i++)
        {
            // Indices in the set that are negative or past the end match nothing; e.g. deleting
            // {1} from a 3-page document keeps original pages 0 and 2.
            if (!zeroBasedPagesToDelete.Contains(i))
                remaining.Add(parser.Pages[i]);
        }
        // Refuses to produce a page tree with an empty Kids array.
        if (remaining.Count == 0) throw new InvalidOperationException("不能删除全部页面，文档至少需要保留 1 页。");

        // 旧 objNum -> 新 objNum（新的顺序编号）
        var refMap = new Dictionary<int, int>();
        var nextObjId = 3; // 1 为 Catalog，2 为 Pages，3 起为新分配的对象
        var serializedQueue = new List<(int id, PdfObject obj)>();

        // Lazy, memoized renumbering. The new id is stored in refMap before the target is cloned,
        // so a reference cycle ends at the map lookup instead of recursing forever. An object is
        // queued only after its children, so queue order is not id order; the sorted dictionary
        // later restores id order.
        int RemapRef(PdfRef oldRef)
        {
            if (refMap.TryGetValue(oldRef.ObjNum, out var mapped)) return mapped;
            var newId = nextObjId++;
            refMap[oldRef.ObjNum] = newId;
            // A reference the parser cannot resolve is written as a null object under its new id,
            // so the renumbered reference still points at something.
            var oldObj = parser.GetIndirectObject(oldRef.ObjNum) ?? PdfNull.Instance;
            // Here Parent keys are kept and renumbered like any other entry, because this object
            // was reached through a reference rather than being the page itself.
            var rewritten = CloneAndRemap(oldObj, RemapRef, skipPageParent: false);
            serializedQueue.Add((newId, rewritten));
            return newId;
        }

        // Every kept page has its new id before anything is cloned, so a link to a later page
        // points at that page. Deleted pages all map to one null object, so a link to one copies
        // neither it nor the old page tree.
        foreach (var page in remaining)
            if (page.PageRef.ObjNum > 0) refMap[page.PageRef.ObjNum] = nextObjId++;
        // One shared null slot receives every reference to a deleted page.
        var nullId = nextObjId++;
        serializedQueue.Add((nullId, PdfNull.Instance));
        foreach (var page in parser.Pages.Except(remaining))
            if (page.PageRef.ObjNum > 0) refMap[page.PageRef.ObjNum] = nullId;

        var newPageRefs = new List<PdfObject>();
        foreach (var page in remaining)
        {
            // A page with no object number (0 or less) gets an id here, after the null slot. No
            // other object can reference such a page, so nothing earlier needed its id.
            var newPageId = page.PageRef.ObjNum > 0 ? refMap[page.PageRef.ObjNum] : nextObjId++;

            var pageDict = new PdfDict();
            foreach (var kv in page.Dict.Entries)
            {
                if (kv.Key == "Parent") continue; // 会在后面显式设置
                // Parent keys in nested direct dictionaries are also dropped. Those behind a
                // reference go through RemapRef and are kept.
                pageDict.Set(kv.Key, CloneAndRemap(kv.Value, RemapRef, skipPageParent: true));
            }

            pageDict.Set("Type", new PdfName("Page"));
            pageDict.Set("Parent", new PdfRef(objNum: 2, genNum: 0));
            // MediaBox and Resources come from the parsed page node and replace whatever was
            // copied from the raw dictionary, because the old Pages node is not written.
            pageDict.Set("MediaBox", BoxToArray(page.MediaBox));
            // CropBox is written when the page declared one, or when the parsed crop box differs
            // from the media box by 0.01 or more in any coordinate.
            if (page.Dict.ContainsKey("CropBox") || !BoxesEqual(page.MediaBox, page.CropBox))
                pageDict.Set("CropBox", BoxToArray(page.CropBox));
            pageDict.Set("Resources", CloneAndRemap(page.Resources, RemapRef, skipPageParent: true));

            var rotate = page.Rotate;
            if (rotationOverrides != null &&
                rotationOverrides.TryGetValue(page.PageNumber - 1, out var overridden))
            {
                // The key is the original 0-based index, not the position among kept pages.
                // Normalizes into 0..359; e.g. -90 gives ((-90 % 360) + 360) % 360 = 270, and 450
                // gives 90.
                rotate = ((overridden % 360) + 360) % 360;
            }
            // A zero rotation is left out, and any copied value is removed, because 0 is the
            // default.
            if (rotate != 0)
                pageDict.Set("Rotate", new PdfInt(rotate));
            else
                pageDict.Entries.Remove("Rotate");

            // Queued under the id reserved for this page before cloning began.
            serializedQueue.Add((newPageId, pageDict));
            newPageRefs.Add(new PdfRef(newPageId, 0));
        }

        var catalog = new PdfDict();
        catalog.Set("Type", new PdfName("Catalog"));
        catalog.Set("Pages", new PdfRef(objNum: 2, genNum: 0));

        var pagesNode = new PdfDict();
        pagesNode.Set("Type", new PdfName("Pages"));
        pagesNode.Set("Kids", new PdfArray(newPageRefs));
        pagesNode.Set("Count", new PdfInt(newPageRefs.Count));

        // The Info dictionary, when the trailer's Info resolves to one, takes the next free id.
        // References inside it may then take later ids through RemapRef.
        int? infoId = null;
        if (parser.Resolve(parser.Trailer.Get("Info")) is PdfDict info)
        {
            var id = nextObjId++;
            infoId = id;
            serializedQueue.Add((id, CloneAndRemap(info, RemapRef, skipPageParent: true)));
        }

        // Ids 1 and 2 are fixed, matching the Parent and Pages references written above. Sorting
        // makes the objects come out in ascending id order.
        var sorted = new SortedDictionary<int, PdfObject>
        {
            [1] = catalog,
            [2] = pagesNode
        };
        foreach (var item in serializedQueue)
            sorted[item.id] = item.obj;

        // nextObjId is one past the highest assigned id, which is what /Size and the xref entry
        // count need.
        return WritePdfContainer(sorted, nextObjId, catalogId: 1, infoId: infoId);
    }

    /// <summary>
    /// Deep copy in which every PdfRef becomes the new id with generation 0. Scalars such as names,
    /// numbers and strings are returned as-is, so they are shared with the parsed document.
    /// </summary>
    private static PdfObject CloneAndRemap(PdfObject obj, Func<PdfRef, int> mapRef, bool skipPageParent)
    {
        switch (obj)
        {
            case PdfRef r:
                return new PdfRef(mapRef(r), 0);
            case PdfArray arr:
                return new PdfArray(arr.Items.Select(item => CloneAndRemap(item, mapRef, skipPageParent)).ToList());
            case PdfDict dict:
            {
                var copy = new PdfDict();
                foreach (var kv in dict.Entries)
                {
                    if (skipPageParent && kv.Key == "Parent") continue;
                    copy.Set(kv.Key, CloneAndRemap(kv.Value, mapRef, skipPageParent));
                }
                return copy;
            }
            case PdfStream s:
            {
                var newDict = (PdfDict)CloneAndRemap(s.Dict, mapRef, skipPageParent);
                // Length is set from the raw bytes, which are not re-encoded, so any Filter entry
                // still describes them.
                newDict.Set("Length", new PdfInt(s.RawData.Length));
                return new PdfStream(newDict, s.RawData);
            }
            default:
                return obj;
        }
    }

    /// <summary>
    /// Reads the first four entries as the box coordinates.
    /// </summary>
    private static PdfArray BoxToArray(double[] box)
    {
        return new PdfArray(
        [
            new PdfReal(box[0]),
            new PdfReal(box[1]),
            new PdfReal(box[2]),
            new PdfReal(box[3])
        ]);
    }

    private static bool BoxesEqual(double[] a, double[] b)
    {
        // Treats boxes as equal when each coordinate is within 0.01; e.g. 612 and 612.005 match.
        return Math.Abs(a[0] - b[0]) < 0.01 &&
               Math.Abs(a[1] - b[1]) < 0.01 &&
               Math.Abs(a[2] - b[2]) < 0.01 &&
               Math.Abs(a[3] - b[3]) < 0.01;
    }

    // ───── 写入器 ─────

    public static byte[] WritePdfContainer(SortedDictionary<int, PdfObject> objects, int sizeCount, int catalogId, int? infoId)
    {
        // Writes objects in the dictionary's ascending key order, recording each one's byte offset
        // for the xref table.
        using var ms = new MemoryStream();

        void WriteAscii(string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            ms.Write(bytes, 0, bytes.Length);
        }

        // A header line followed by a comment of high bytes, which marks the file as binary.
        ms.Write("%PDF-1.7\n%âãÏÓ\n"u8);

        var offsets = new Dictionary<int, long>();
        foreach (var kv in objects)
        {
            // The offset must point at the "N 0 obj" line itself, as xref entries require.
            offsets[kv.Key] = ms.Position;
            WriteAscii($"{kv.Key} 0 obj\n");
            WritePdfObject(ms, kv.Value);
            WriteAscii("\nendobj\n");
        }

        var xrefOffset = ms.Position;
        // A single subsection covers ids 0 to sizeCount-1. Each entry, including the space before
        // "\n", is 20 bytes long, and entry 0 heads the free list.
        WriteAscii($"xref\n0 {sizeCount}\n");
        WriteAscii("0000000000 65535 f \n");

        for (var i = 1; i < sizeCount; i++)
        {
            // Any id below sizeCount that has no written object is listed as free with generation
            // 65535.
            var offset = offsets.GetValueOrDefault(i, 0L);
            WriteAscii(offset > 0 ? $"{offset:D10} 00000 n \n" : "0000000000 65535 f \n");
        }

        WriteAscii("trailer\n<<\n");
        WriteAscii($"  /Size {sizeCount}\n");
        WriteAscii($"  /Root {catalogId} 0 R\n");
        if (infoId.HasValue)
            WriteAscii($"  /Info {infoId.Value} 0 R\n");
        WriteAscii(">>\nstartxref\n");
        // startxref gives the byte offset of the "xref" keyword.
        WriteAscii($"{xrefOffset}\n%%EOF\n");

        return ms.ToArray();
    }

    /// <summary>
    /// Serializes one value recursively into the stream; a subtype not listed here writes nothing.
    /// </summary>
    public static void WritePdfObject(Stream s, PdfObject obj)
    {
        switch (obj)
        {
            case PdfNull:
                Ascii("null");
                break;
            case PdfBool b:
                Ascii(b.Value ? "true" : "false");
                break;
            case PdfInt i:
                Ascii(i.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfReal r:
                // At most four decimals, in invariant culture so the separator is '.'; e.g.
                // 0.123456 gives "0.1235" and 612.0 gives "612".
                Ascii(r.Value.ToString("0.####", CultureInfo.InvariantCulture));
                break;
            case PdfName n:
                WriteName(s, n.Value);
                break;
            case PdfRef rr:
                Ascii($"{rr.ObjNum} {rr.GenNum} R");
                break;
            case PdfString str:
                if (str.IsHex)
                {
                    Ascii("<");
                    // Hex strings are written as uppercase hex digits.
                    Ascii(Convert.ToHexString(str.RawBytes));
                    Ascii(">");
                }
                else
                {
                    s.WriteByte((byte)'(');
                    foreach (var b in str.RawBytes)
                    {
                        // Parentheses and backslash are escaped. CR and LF become \r and \n
                        // escapes so that line-ending conversion cannot change the content. All
                        // other bytes are written raw.
                        if (b is (byte)'(' or (byte)')' or (byte)'\\')
                        {
                            s.WriteByte((byte)'\\');
                            s.WriteByte(b);
                        }
                        else if (b == (byte)'\r')
                        {
                            Ascii("\\r");
                        }
                        else if (b == (byte)'\n')
                        {
                            Ascii("\\n");
                        }
                        else
                        {
                            s.WriteByte(b);
                        }
                    }
                    s.WriteByte((byte)')');
                }
                break;
            case PdfArray a:
                Ascii("[");
                for (var i = 0; i < a.Items.Count; i++)
                {
                    if (i > 0) Ascii(" ");
                    WritePdfObject(s, a.Items[i]);
                }
                Ascii("]");
                break;
            case PdfDict d:
                // Entries are written in the order Entries enumerates them, each followed by a
                // space.
                Ascii("<< ");
                foreach (var kv in d.Entries)
                {
                    WriteName(s, kv.Key);
                    Ascii(" ");
                    WritePdfObject(s, kv.Value);
                    Ascii(" ");
                }
                Ascii(">>");
                break;
            case PdfStream stream:
                // Sets Length on the passed stream's own dictionary before writing it.
                stream.Dict.Set("Length", new PdfInt(stream.RawData.Length));
                WritePdfObject(s, stream.Dict);
                // The keyword is followed by LF, then the raw bytes, then a newline before
                // endstream.
                Ascii("\nstream\n");
                s.Write(stream.RawData, 0, stream.RawData.Length);
                Ascii("\nendstream");
                break;
        }

        void Ascii(string str)
        {
            var bytes = Encoding.ASCII.GetBytes(str);
            s.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Encodes the name as UTF-8. Any byte outside 0x21..0x7E, any delimiter and '#' are written as
    /// #XX; e.g. "A B" becomes "/A#20B".
    /// </summary>
    private static void WriteName(Stream s, string name)
    {
        s.WriteByte((byte)'/');
        foreach (var b in Encoding.UTF8.GetBytes(name))
        {
            if (b is <= 0x20 or >= 0x7f || PdfLexer.IsDelimiter(b) || b == '#')
            {
                var bytes = Encoding.ASCII.GetBytes($"#{b:X2}");
                s.Write(bytes, 0, bytes.Length);
            }
            else
            {
                s.WriteByte(b);
            }
        }
    }
}

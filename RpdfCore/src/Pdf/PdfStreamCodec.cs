/*
 * Decodes PDF stream data through the filter chain its dictionary declares, and compresses new
 * stream data with Flate. Decode reads Filter and DecodeParms, each either a single value or an
 * array, resolving references through the caller's resolve function. It pairs each filter with a
 * parameter dictionary by position and passes each filter's output on to the next through
 * DecodeSingle. DecodeSingle runs the matching decoder and, for Flate and LZW, undoes any PNG or
 * TIFF predictor. Unknown filter names pass the data through unchanged, so the result may still be
 * encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Rpdf.Core.Pdf;

/// <summary>
/// PDF 流过滤器的编解码（如 Flate、ASCIIHex、LZW、Ascii85、RunLength）。
/// </summary>
public static class PdfStreamCodec
{
    /// <summary>用 Flate 对数据做压缩，生成新的 PDF 流用。</summary>
    public static byte[] FlateEncode(byte[] data)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after this block. Disposing the zlib stream at the end of the
        // block flushes the last compressed block and the checksum before ToArray reads the
        // buffer.
        using (var zl = new ZLibStream(ms, CompressionLevel.Optimal, true))
        {
            zl.Write(data, 0, data.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// 按流字典里声明的 Filter/DecodeParms 把输入数据解码成可用字节；
    /// 不识别的过滤器会直接返回原数据。
    /// </summary>
    public static byte[] Decode(byte[] rawData, PdfDict? streamDict, Func<PdfObject, PdfObject?> resolve)
    {
        // Empty data, or no dictionary, returns the same array untouched.
        if (rawData.Length == 0 || streamDict is null) return rawData;
        var filterObj = resolve(streamDict.Get("Filter"));
        if (filterObj is null) return rawData;

        var filters = new List<string>();
        if (filterObj is PdfName single)
        {
            filters.Add(single.Value);
        }
        else if (filterObj is PdfArray arr)
        {
            // Array entries that do not resolve to a name are skipped.
            foreach (var f in arr.Items)
            {
                if (resolve(f) is PdfName fn)
                    filters.Add(fn.Value);
            }
        }

        var parmsObj = resolve(streamDict.Get("DecodeParms"));
        var parms = new List<PdfDict?>();
        // A single dictionary pairs with the first filter only. Array entries that are not
        // dictionaries become null.
        if (parmsObj is PdfDict pd)
        {
            parms.Add(pd);
        }
        else if (parmsObj is PdfArray pa)
        {
            foreach (var p in pa.Items)
                parms.Add(resolve(p) as PdfDict);
        }

        var data = rawData;
        // Filters run in declared order; e.g. [/ASCII85Decode /FlateDecode] decodes base-85 first,
        // then inflates the result.
        for (var i = 0; i < filters.Count; i++)
        {
            var filter = filters[i];
            // A filter with no matching parameter entry gets null.
            var parm = i < parms.Count ? parms[i] : null;
            data = DecodeSingle(data, filter, parm, resolve);
        }

        return data;
    }

    private static byte[] DecodeSingle(byte[] input, string filter, PdfDict? parms, Func<PdfObject, PdfObject?> resolve)
    {
        var output = filter switch
        {
            "FlateDecode" or "Fl" => FlateDecode(input),
            "ASCIIHexDecode" or "AHx" => AsciiHexDecode(input),
            "ASCII85Decode" or "A85" => Ascii85Decode(input),
            "LZWDecode" or "LZW" => LzwDecode(input, parms, resolve),
            "RunLengthDecode" or "RL" => RunLengthDecode(input),
            _ => input
        };

        // Predictors are undone only for Flate and LZW, after decompression; a Predictor of 1
        // means none.
        if (parms != null && (filter == "FlateDecode" || filter == "Fl" || filter == "LZWDecode" || filter == "LZW"))
        {
            var predictor = (resolve(parms.Get("Predictor")) as PdfInt)?.AsInt(1) ?? 1;
            if (predictor > 1)
            {
                // Missing values fall back to Colors 1, BitsPerComponent 8 and Columns 1.
                var colors = (resolve(parms.Get("Colors")) as PdfInt)?.AsInt(1) ?? 1;
                var bpc = (resolve(parms.Get("BitsPerComponent")) as PdfInt)?.AsInt(8) ?? 8;
                var columns = (resolve(parms.Get("Columns")) as PdfInt)?.AsInt(1) ?? 1;
                output = ApplyPredictor(output, predictor, colors, bpc, columns);
            }
        }

        return output;
    }

    /// <summary>
    /// Tries three readings in order: zlib-wrapped, raw deflate, then raw deflate after skipping
    /// the first two bytes. If all three throw, the input comes back unchanged, the same result as
    /// for an unknown filter.
    /// </summary>
    public static byte[] FlateDecode(byte[] input)
    {
        if (input.Length == 0) return input;
        using var inMem = new MemoryStream(input);
        try
        {
            // ZLibStream expects the two-byte zlib header and the trailing checksum.
            using var zl = new ZLibStream(inMem, CompressionMode.Decompress);
            using var outMem = new MemoryStream();
            zl.CopyTo(outMem);
            return outMem.ToArray();
        }
        catch
        {
            // 容错：回退到原始 Deflate
            try
            {
                using var inMem2 = new MemoryStream(input);
                using var zl = new DeflateStream(inMem2, CompressionMode.Decompress);
                using var outMem = new MemoryStream();
                zl.CopyTo(outMem);
                return outMem.ToArray();
            }
            catch
            {
                // 尝试跳过两字节头
                if (input.Length > 2)
                {
                    try
                    {
                        using var inMem2 = new MemoryStream(input, 2, input.Length - 2);
                        using var zl = new DeflateStream(inMem2, CompressionMode.Decompress);
                        using var outMem = new MemoryStream();
                        zl.CopyTo(outMem);
                        return outMem.ToArray();
                    }
                    catch
                    {
                        return input;
                    }
                }
                return input;
            }
        }
    }

    /// <summary>
    /// Predictor 2 is TIFF horizontal differencing. Predictors 10 to 15 are PNG row filters, with a
    /// filter-type byte at the start of each row. Any other value returns the data unchanged.
    /// </summary>
    private static byte[] ApplyPredictor(byte[] data, int predictor, int colors, int bpc, int columns)
    {
        if (predictor == 2)
        {
            // Only 8 bits per component is handled for TIFF.
            if (bpc != 8) return data;
            // Bytes per row = ceil(columns*colors*bpc/8); e.g. 100 columns, 3 colors and 8 bits
            // give 300.
            var rowLen = (columns * colors * bpc + 7) / 8;
            if (rowLen <= 0) return data;
            var clone = (byte[])data.Clone();
            for (var pos = 0; pos + rowLen <= clone.Length; pos += rowLen)
            {
                // Starting at the second pixel, each byte adds the byte one pixel (colors bytes)
                // to its left. A trailing partial row is left as-is.
                for (var x = colors; x < rowLen; x++)
                    clone[pos + x] = (byte)(clone[pos + x] + clone[pos + x - colors]);
            }
            return clone;
        }

        if (predictor >= 10 && predictor <= 15)
        {
            // The pixel size is at least 1 byte, so sub-byte depths use the previous byte as
            // "left".
            var bytesPerPixel = Math.Max(1, (colors * bpc + 7) / 8);
            var rowLen = (columns * colors * bpc + 7) / 8;
            // Each encoded row is one filter-type byte plus rowLen data bytes; e.g. 5 columns of 1
            // color at 8 bits give a stride of 6. Integer division drops a trailing incomplete
            // row.
            var stride = rowLen + 1;
            if (stride <= 1) return data;
            var rows = data.Length / stride;
            var output = new byte[rows * rowLen];
            var previous = new byte[rowLen];

            for (var row = 0; row < rows; row++)
            {
                var rowStart = row * stride;
                // The type is read per row: 0 None, 1 Sub, 2 Up, 3 Average, 4 Paeth. Any other
                // value is treated as None.
                var predType = data[rowStart];
                var outStart = row * rowLen;
                for (var x = 0; x < rowLen; x++)
                {
                    var cur = data[rowStart + 1 + x];
                    // "Left" comes from the already decoded output. "Up" and "up-left" come from
                    // the previous decoded row, which is all zeros for the first row.
                    var left = x >= bytesPerPixel ? output[outStart + x - bytesPerPixel] : (byte)0;
                    var up = previous[x];
                    var upLeft = x >= bytesPerPixel ? previous[x - bytesPerPixel] : (byte)0;
                    byte decoded = predType switch
                    {
                        0 => cur,
                        1 => (byte)(cur + left),
                        2 => (byte)(cur + up),
                        3 => (byte)(cur + ((left + up) >> 1)),
                        4 => (byte)(cur + PaethPredictor(left, up, upLeft)),
                        _ => cur
                    };
                    output[outStart + x] = decoded;
                }
                // Saves the decoded row to serve as the next row's "up".
                Buffer.BlockCopy(output, outStart, previous, 0, rowLen);
            }
            return output;
        }

        return data;
    }

    /// <summary>
    /// Returns whichever of a, b and c is closest to a+b-c, with ties going to a, then b; e.g.
    /// a=10, b=20, c=15 gives p=15, so pc=0 and c is chosen.
    /// </summary>
    private static byte PaethPredictor(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return (byte)a;
        if (pb <= pc) return (byte)b;
        return (byte)c;
    }

    /// <summary>
    /// Stops at '&gt;' and skips non-hex bytes such as whitespace. An odd final digit is padded
    /// with 0; e.g. "4A5&gt;" gives 0x4A, 0x50.
    /// </summary>
    private static byte[] AsciiHexDecode(byte[] input)
    {
        using var ms = new MemoryStream();
        int? high = null;
        foreach (var b in input)
        {
            if (b == (byte)'>') break;
            var val = HexVal(b);
            if (val < 0) continue;
            if (high == null)
            {
                high = val;
            }
            else
            {
                ms.WriteByte((byte)((high.Value << 4) | val));
                high = null;
            }
        }
        if (high != null) ms.WriteByte((byte)(high.Value << 4));
        return ms.ToArray();
    }

    private static int HexVal(byte b)
    {
        if (b is >= (byte)'0' and <= (byte)'9') return b - (byte)'0';
        if (b is >= (byte)'a' and <= (byte)'f') return b - (byte)'a' + 10;
        if (b is >= (byte)'A' and <= (byte)'F') return b - (byte)'A' + 10;
        return -1;
    }

    private static byte[] Ascii85Decode(byte[] input)
    {
        using var ms = new MemoryStream();
        Span<uint> group = stackalloc uint[5];
        var count = 0;

        for (var i = 0; i < input.Length; i++)
        {
            var b = input[i];
            // "~>" ends the data.
            if (b == (byte)'~' && i + 1 < input.Length && input[i + 1] == (byte)'>') break;
            // Whitespace and control bytes are ignored.
            if (b <= 0x20) continue;
            // 'z' means four zero bytes, but only at the start of a group.
            if (b == (byte)'z' && count == 0)
            {
                ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0);
                continue;
            }
            // Characters outside '!'..'u' are ignored.
            if (b is < 33 or > 117) continue;

            group[count++] = (uint)(b - 33);
            if (count == 5)
            {
                // Base-85 value of the group; e.g. "!!!!!" gives 0. uint arithmetic wraps modulo
                // 2^32.
                var val = (((group[0] * 85u + group[1]) * 85u + group[2]) * 85u + group[3]) * 85u + group[4];
                ms.WriteByte((byte)(val >> 24));
                ms.WriteByte((byte)(val >> 16));
                ms.WriteByte((byte)(val >> 8));
                ms.WriteByte((byte)val);
                count = 0;
            }
        }

        // A partial group of n characters (2 to 4) is padded with 'u' (84) and yields n-1 bytes. A
        // single leftover character yields nothing.
        if (count > 1)
        {
            for (var i = count; i < 5; i++) group[i] = 84;
            var val = (((group[0] * 85u + group[1]) * 85u + group[2]) * 85u + group[3]) * 85u + group[4];
            for (var i = 0; i < count - 1; i++)
                ms.WriteByte((byte)(val >> (24 - i * 8)));
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Codes are read most-significant bit first, start at 9 bits and grow to at most 12. The table
    /// holds at most 4096 entries.
    /// </summary>
    private static byte[] LzwDecode(byte[] input, PdfDict? parms, Func<PdfObject, PdfObject?> resolve)
    {
        // With EarlyChange 1 (the default), the code width grows one code earlier than with 0.
        var earlyChange = (resolve(parms?.Get("EarlyChange")) as PdfInt)?.AsInt(1) ?? 1;
        using var output = new MemoryStream();
        var table = new List<byte[]>(4096);

        void ResetTable()
        {
            table.Clear();
            for (var i = 0; i < 256; i++) table.Add([(byte)i]);
            table.Add([]); // 256: clear-table
            table.Add([]); // 257: EOD
        }

        ResetTable();

        var bitPos = 0;
        int ReadBits(int bits)
        {
            // Returns -1 when too few bits remain, which ends decoding.
            if (bitPos + bits > input.Length * 8) return -1;
            var value = 0;
            for (var i = 0; i < bits; i++)
            {
                var byteIdx = (bitPos + i) >> 3;
                var bitIdx = 7 - ((bitPos + i) & 7);
                value = (value << 1) | ((input[byteIdx] >> bitIdx) & 1);
            }
            bitPos += bits;
            return value;
        }

        var codeLength = 9;
        int? prev = null;

        while (true)
        {
            var code = ReadBits(codeLength);
            if (code < 0 || code == 257) break;
            // The clear code resets the table and the width. prev is cleared so the next code adds
            // no entry.
            if (code == 256)
            {
                ResetTable();
                codeLength = 9;
                prev = null;
                continue;
            }

            byte[] entry;
            if (code < table.Count)
            {
                entry = table[code];
            }
            else if (code == table.Count && prev != null)
            {
                var prevEntry = table[prev.Value];
                entry = new byte[prevEntry.Length + 1];
                Buffer.BlockCopy(prevEntry, 0, entry, 0, prevEntry.Length);
                entry[^1] = prevEntry[0];
            }
            else
            {
                // Any other unknown code ends decoding.
                break;
            }

            output.Write(entry, 0, entry.Length);

            // The new entry is prev's string plus the first byte of the current entry; the table
            // stops growing at 4096 entries.
            if (prev != null && table.Count < 4096)
            {
                var prevEntry = table[prev.Value];
                var newEntry = new byte[prevEntry.Length + 1];
                Buffer.BlockCopy(prevEntry, 0, newEntry, 0, prevEntry.Length);
                newEntry[^1] = entry[0];
                table.Add(newEntry);

                // E.g. at 9 bits with EarlyChange 1, the threshold is 511, so the width becomes 10
                // once the table holds 511 entries; with EarlyChange 0, at 512.
                var threshold = (1 << codeLength) - earlyChange;
                if (table.Count >= threshold && codeLength < 12) codeLength++;
            }

            prev = code;
        }

        return output.ToArray();
    }

    /// <summary>Run-Length 编码的解码。</summary>
    private static byte[] RunLengthDecode(byte[] input)
    {
        // A length byte of 0–127 copies the next length+1 bytes literally, 129–255 repeats the
        // next byte 257-length times, and 128 ends the data; e.g. 0xFE 0x41 gives "AAA".
        using var ms = new MemoryStream();
        var i = 0;
        while (i < input.Length)
        {
            var length = input[i++];
            if (length == 128) break;
            if (length < 128)
            {
                // A literal run is clipped to the bytes that remain.
                var n = Math.Min(length + 1, input.Length - i);
                ms.Write(input, i, n);
                i += n;
            }
            else
            {
                // A repeat with no data byte after it ends decoding.
                if (i >= input.Length) break;
                var data = input[i++];
                var n = 257 - length;
                for (var j = 0; j < n; j++) ms.WriteByte(data);
            }
        }
        return ms.ToArray();
    }
}

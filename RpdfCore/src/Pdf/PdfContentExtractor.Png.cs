using System.Buffers.Binary;

namespace Rpdf.Core.Pdf;

public static partial class PdfContentExtractor
{
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Wraps 8-bit gray (comps 1) or RGB (comps 3) pixels, row by row with no padding, in a PNG:
    /// IHDR, one IDAT of scanlines that each start with filter byte 0, and IEND.
    /// </summary>
    private static byte[] EncodeRawToPng(int width, int height, int comps, byte[] pixels)
    {
        int rowLen = width * comps;
        var scanlines = new byte[(rowLen + 1) * height];
        for (int y = 0; y < height; y++)
            Buffer.BlockCopy(pixels, y * rowLen, scanlines, y * (rowLen + 1) + 1, rowLen);

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4, 4), height);
        ihdr[8] = 8;                               // bit depth
        ihdr[9] = (byte)(comps == 1 ? 0 : 2);      // colour type: gray or RGB
        // Bytes 10-12 stay zero: deflate compression, adaptive filtering, no interlace.

        using var ms = new MemoryStream();
        ms.Write(PngSignature);
        WritePngChunk(ms, "IHDR"u8, ihdr);
        WritePngChunk(ms, "IDAT"u8, PdfStreamCodec.FlateEncode(scanlines));
        WritePngChunk(ms, "IEND"u8, ReadOnlySpan<byte>.Empty);
        return ms.ToArray();
    }
}

/*
 * Loads PDF bytes through WinRtPdfDocument and checks page count, the password flag and page sizes
 * in DIPs. It also renders pages to PNG at a scale, optionally capped to a maximum width. A
 * password given for an unencrypted file is accepted, while bytes that are not a PDF raise a COM
 * error.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Rpdf.Core.Rendering;

namespace Rpdf.Core.Tests;

public sealed class WinRtPdfDocumentTests
{
    /// <summary>
    /// Width and height are the first two IHDR fields, read big-endian at bytes 16 and 20 after the
    /// 8-byte signature and the chunk header.
    /// </summary>
    private static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public async Task LoadAsync_MeasuresAndRendersPages()
    {
        var pdf = PdfBuilder.Build("",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Contents 5 0 R /Resources << /Font << /F1 6 0 R >> >> >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
            PdfBuilder.Stream("", "BT /F1 24 Tf 20 100 Td (Rpdf) Tj ET"),
            PdfBuilder.HelveticaFont);

        using var doc = await WinRtPdfDocument.LoadAsync(pdf);

        Assert.Equal((2u, false), (doc.PageCount, doc.IsPasswordProtected));
        // Index 1 is the second page: 612 by 792 points becomes 816 by 1056 DIPs.
        var (width, height) = await doc.GetPageSizeAsync(1);
        Assert.Equal(612 * 96 / 72.0, width, 3);
        Assert.Equal(792 * 96 / 72.0, height, 3);
        // The 300 by 200 point page is 400 by 266.67 DIPs, and the 1.5 scale gives 600 by 400
        // pixels.
        Assert.Equal((600, 400), PngSize(await doc.RenderPageToPngAsync(0, 1.5)));
        // The width is capped at 250 and the height keeps the ratio: 400 × 250/600 = 166.67,
        // rounded to 167.
        Assert.Equal((250, 167), PngSize(await doc.RenderPageToPngAsync(0, 1.5, targetMaxWidth: 250)));
    }

    [Fact]
    public async Task LoadAsync_WithPasswordOpensPlainFileAndBytesThatAreNotPdfThrow()
    {
        using (var plain = await WinRtPdfDocument.LoadAsync(PdfBuilder.SinglePage("BT ET"), password: "secret"))
            Assert.Equal((1u, false), (plain.PageCount, plain.IsPasswordProtected));

        var ex = await Assert.ThrowsAsync<ExternalException>(() => WinRtPdfDocument.LoadAsync("not a pdf"u8.ToArray()));
        // A negative HRESULT marks a failure code.
        Assert.True(ex.ErrorCode < 0);
    }
}

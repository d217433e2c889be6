/*
 * Loads a PDF held in memory through the Windows.Data.Pdf WinRT API and renders single pages to
 * PNG bytes, calling the COM interfaces directly through vtable slots with unmanaged function
 * pointers. LoadSync and RenderPageToPngSync build a chain of native objects: a memory IStream, an
 * IRandomAccessStream over it, then the PDF document or page. They release every reference they
 * don't hand on. Asynchronous WinRT calls become blocking ones by polling their status, so both
 * entry points hold the calling thread until Windows finishes. Each HRESULT goes through
 * ThrowIfFailed with the API name, so failures surface as exceptions labelled with the call that
 * failed.
 */
using System.Runtime.InteropServices;

namespace Rpdf.Core.Rendering;

public sealed partial class WinRtPdfDocument
{
    /// <summary>
    /// Copies the bytes into an in-memory IStream, wraps it as an IRandomAccessStream and lets
    /// Windows.Data.Pdf.PdfDocument load from it, with the password when one is given. On failure
    /// every reference taken so far is released before the exception leaves.
    /// </summary>
    private static WinRtPdfDocument LoadSync(byte[] pdfBytes, string? password)
    {
        WinRtPdfInterop.EnsureRoInitialized();
        // All three start as zero so the catch can tell which were created; ReleaseIfSet skips the
        // zero ones.
        IntPtr iStream = IntPtr.Zero, iRandomAccessStream = IntPtr.Zero, iPdfDocument = IntPtr.Zero;
        try
        {
            iStream = WinRtPdfInterop.CreateMemoryStream(pdfBytes);
            iRandomAccessStream = WinRtPdfInterop.CreateRandomAccessStream(iStream);
            iPdfDocument = WinRtPdfInterop.LoadDocument(iRandomAccessStream, password);
            var (pageCount, isPasswordProtected) = WinRtPdfInterop.GetDocumentInfo(iPdfDocument);
            // On success nothing is released here: the three references pass to the new object,
            // which keeps them alive for later page rendering.
            return new WinRtPdfDocument(iStream, iRandomAccessStream, iPdfDocument, pageCount, isPasswordProtected);
        }
        catch
        {
            // Released in the reverse order of creation, the document before the streams it reads
            // from.
            WinRtPdfInterop.ReleaseIfSet(iPdfDocument);
            WinRtPdfInterop.ReleaseIfSet(iRandomAccessStream);
            WinRtPdfInterop.ReleaseIfSet(iStream);
            throw;
        }
    }

    /// <summary>
    /// The image is zoomScale times the page width in DIPs, rounded, and no wider than
    /// targetMaxWidth; Windows keeps the aspect ratio for the height. Renders one page at a time
    /// through _gate, into a fresh memory stream whose PNG bytes are returned.
    /// </summary>
    private byte[] RenderPageToPngSync(uint pageIndex, double zoomScale, uint? targetMaxWidth)
    {
        // Waiting before the try means the Release in finally only runs after a wait that
        // succeeded.
        _gate.Wait();
        IntPtr iPage = IntPtr.Zero, iOptions = IntPtr.Zero, iOutStream = IntPtr.Zero, iOutRandomAccessStream = IntPtr.Zero;
        try
        {
            WinRtPdfInterop.EnsureRoInitialized();
            iPage = WinRtPdfInterop.GetPage(_iPdfDocument, pageIndex);
            var (widthDip, _) = WinRtPdfInterop.GetPageSizeDips(iPage);
            // Math.Round rounds halves to even, and Max keeps the width at least 1. A 612 DIP page
            // at zoom 1.5 gives 918 and at zoom 0 gives 1; with targetMaxWidth 800, the 918
            // becomes 800.
            uint destinationWidth = (uint)Math.Max(1, Math.Round(widthDip * zoomScale));
            if (targetMaxWidth is uint maxWidth && destinationWidth > maxWidth)
                destinationWidth = maxWidth;

            iOptions = WinRtPdfInterop.CreatePngRenderOptions(destinationWidth);
            // An empty memory stream receives the encoded PNG. The render writes through the
            // random-access wrapper, and ReadAllBytes reads the bytes back from the underlying
            // IStream.
            iOutStream = WinRtPdfInterop.CreateMemoryStream(Array.Empty<byte>());
            iOutRandomAccessStream = WinRtPdfInterop.CreateRandomAccessStream(iOutStream);
            WinRtPdfInterop.RenderToStream(iPage, iOutRandomAccessStream, iOptions);
            return WinRtPdfInterop.ReadAllBytes(iOutStream);
        }
        finally
        {
            // Released in reverse order of creation, with zero pointers from an earlier failure
            // skipped; the gate is released last, even when rendering throws.
            WinRtPdfInterop.ReleaseIfSet(iOutRandomAccessStream);
            WinRtPdfInterop.ReleaseIfSet(iOutStream);
            WinRtPdfInterop.ReleaseIfSet(iOptions);
            WinRtPdfInterop.ReleaseIfSet(iPage);
            _gate.Release();
        }
    }
}

internal static unsafe partial class WinRtPdfInterop
{
    private static readonly Guid PngEncoderId = new Guid("557cf406-1a04-11d3-9a73-0000f81ef32e");

    /// <summary>
    /// Values of the WinRT AsyncStatus; WaitForCompletion treats any status other than these three
    /// as an error.
    /// </summary>
    private const int AsyncStarted = 0, AsyncCompleted = 1, AsyncCanceled = 2;

    /// <summary>
    /// Blittable mirrors of the WinRT Size and Rect structs, filled directly through pointers, so
    /// the field order must stay as declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinRtSize { public float Width, Height; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinRtRect { public float X, Y, Width, Height; }

    internal static void ReleaseIfSet(IntPtr comPtr)
    {
        // Lets cleanup code release pointers unconditionally, whether or not the step that sets
        // them ran.
        if (comPtr != IntPtr.Zero) Marshal.Release(comPtr);
    }

    internal static IntPtr CreateMemoryStream(byte[] bytes)
    {
        IntPtr stream = SHCreateMemStream(bytes, (uint)bytes.Length);
        // SHCreateMemStream signals failure with a null pointer rather than an HRESULT, so a fixed
        // error code is reported instead.
        if (stream == IntPtr.Zero)
            throw new ExternalException("WinRT 调用失败 [SHCreateMemStream]", unchecked((int)0x8007000E));
        return stream;
    }

    internal static IntPtr CreateRandomAccessStream(IntPtr stream)
    {
        Guid iid = IID_IRandomAccessStream;
        // The caller keeps its own reference to the IStream and releases it separately, as
        // LoadSync and RenderPageToPngSync do.
        ThrowIfFailed(CreateRandomAccessStreamOverStream(stream, 0 /* BSOS_DEFAULT */, ref iid, out IntPtr ras),
            "CreateRandomAccessStreamOverStream");
        return ras;
    }

    /// <summary>IPdfDocumentStatics.LoadFromStreamAsync (slot 8) or ...WithPasswordAsync (slot 9).</summary>
    internal static IntPtr LoadDocument(IntPtr randomAccessStream, string? password)
    {
        // The activation factory is only needed to start the load, so the first finally releases
        // it whether the call succeeds or throws.
        IntPtr statics = GetActivationFactory("Windows.Data.Pdf.PdfDocument", IID_IPdfDocumentStatics);
        IntPtr operation;
        try
        {
            if (password == null)
            {
                var load = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)GetVtableSlot(statics, 8);
                ThrowIfFailed(load(statics, randomAccessStream, &operation), "PdfDocument.LoadFromStreamAsync");
            }
            else
            {
                // The password becomes an HSTRING that lives only for the call;
                // WindowsDeleteString runs even if the load fails to start.
                ThrowIfFailed(WindowsCreateString(password, (uint)password.Length, out IntPtr hPassword), "WindowsCreateString");
                try
                {
                    var load = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, IntPtr*, int>)GetVtableSlot(statics, 9);
                    ThrowIfFailed(load(statics, randomAccessStream, hPassword, &operation), "PdfDocument.LoadFromStreamWithPasswordAsync");
                }
                finally
                {
                    WindowsDeleteString(hPassword);
                }
            }
        }
        finally
        {
            Marshal.Release(statics);
        }

        // Once the operation exists, the finally releases it whatever happens while waiting; the
        // document it yields carries its own reference for the caller.
        try
        {
            WaitForCompletion(operation, "PdfDocument.LoadFromStreamAsync");
            IntPtr document;
            // Slot 8 of the operation is GetResults, which hands back the loaded IPdfDocument.
            var getResults = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)GetVtableSlot(operation, 8);
            ThrowIfFailed(getResults(operation, &document), "IAsyncOperation.GetResults");
            return document;
        }
        finally
        {
            Marshal.Release(operation);
        }
    }

    /// <summary>IPdfDocument.get_PageCount (slot 7) and get_IsPasswordProtected (slot 8).</summary>
    internal static (uint PageCount, bool IsPasswordProtected) GetDocumentInfo(IntPtr document)
    {
        uint pageCount;
        // WinRT booleans are one byte, so the flag is read into a byte and compared with zero.
        byte isProtected;
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)GetVtableSlot(document, 7))(document, &pageCount),
            "IPdfDocument.get_PageCount");
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, byte*, int>)GetVtableSlot(document, 8))(document, &isProtected),
            "IPdfDocument.get_IsPasswordProtected");
        return (pageCount, isProtected != 0);
    }

    /// <summary>IPdfDocument.GetPage (slot 6); the caller releases the page.</summary>
    internal static IntPtr GetPage(IntPtr document, uint pageIndex)
    {
        IntPtr page;
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)GetVtableSlot(document, 6))(document, pageIndex, &page),
            "IPdfDocument.GetPage");
        return page;
    }

    /// <summary>IPdfPage.get_Dimensions (slot 11); the caller releases the IPdfPageDimensions.</summary>
    internal static IntPtr GetPageSize(IntPtr page)
    {
        IntPtr dimensions;
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)GetVtableSlot(page, 11))(page, &dimensions),
            "IPdfPage.get_Dimensions");
        return dimensions;
    }

    /// <summary>Width and height of IPdfPageDimensions.get_MediaBox (slot 6), in DIPs.</summary>
    internal static (double Width, double Height) GetSizeProperties(IntPtr dimensions)
    {
        WinRtRect mediaBox;
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, WinRtRect*, int>)GetVtableSlot(dimensions, 6))(dimensions, &mediaBox),
            "IPdfPageDimensions.get_MediaBox");
        return (mediaBox.Width, mediaBox.Height);
    }

    /// <summary>IPdfPage.get_Size (slot 10): the page as displayed, in DIPs.</summary>
    internal static (double Width, double Height) GetPageSizeDips(IntPtr page)
    {
        WinRtSize size;
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, WinRtSize*, int>)GetVtableSlot(page, 10))(page, &size),
            "IPdfPage.get_Size");
        return (size.Width, size.Height);
    }

    /// <summary>
    /// Activates PdfPageRenderOptions and sets DestinationWidth (slot 9) and BitmapEncoderId (slot
    /// 17) to PNG; the caller releases the returned IPdfPageRenderOptions.
    /// </summary>
    internal static IntPtr CreatePngRenderOptions(uint destinationWidth)
    {
        IntPtr instance = ActivateInstance("Windows.Data.Pdf.PdfPageRenderOptions");
        IntPtr options;
        try
        {
            Guid iid = IID_IPdfPageRenderOptions;
            // QueryInterface adds its own reference, so the activated instance can be released
            // straight after.
            ThrowIfFailed(Marshal.QueryInterface(instance, in iid, out options), "QueryInterface(IPdfPageRenderOptions)");
        }
        finally
        {
            Marshal.Release(instance);
        }

        try
        {
            ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)GetVtableSlot(options, 9))(options, destinationWidth),
                "IPdfPageRenderOptions.put_DestinationWidth");
            ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, Guid, int>)GetVtableSlot(options, 17))(options, PngEncoderId),
                "IPdfPageRenderOptions.put_BitmapEncoderId");
            return options;
        }
        catch
        {
            // If either setter fails, the options object is released here, since the caller never
            // receives it.
            Marshal.Release(options);
            throw;
        }
    }

    /// <summary>IPdfPage.RenderWithOptionsToStreamAsync (slot 7), waited for to the end.</summary>
    internal static void RenderToStream(IntPtr page, IntPtr randomAccessStream, IntPtr options)
    {
        IntPtr action;
        // The call only starts the render. The returned IAsyncAction must be waited on and its
        // GetResults checked before the output stream holds the PNG.
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, IntPtr*, int>)GetVtableSlot(page, 7))(page, randomAccessStream, options, &action),
            "IPdfPage.RenderWithOptionsToStreamAsync");
        try
        {
            WaitForCompletion(action, "IPdfPage.RenderWithOptionsToStreamAsync");
            ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVtableSlot(action, 8))(action), "IAsyncAction.GetResults");
        }
        finally
        {
            Marshal.Release(action);
        }
    }

    /// <summary>
    /// Polls IAsyncInfo.get_Status (slot 7) until the operation leaves Started; an error status
    /// throws with get_ErrorCode (slot 8), a cancelled one as cancelled.
    /// </summary>
    private static void WaitForCompletion(IntPtr asyncOperation, string api)
    {
        Guid iid = IID_IAsyncInfo;
        // Polling goes through the IAsyncInfo interface of the same object, obtained with its own
        // reference and released in the finally.
        ThrowIfFailed(Marshal.QueryInterface(asyncOperation, in iid, out IntPtr info), "QueryInterface(IAsyncInfo)");
        try
        {
            var getStatus = (delegate* unmanaged[Stdcall]<IntPtr, int*, int>)GetVtableSlot(info, 7);
            int status;
            while (true)
            {
                ThrowIfFailed(getStatus(info, &status), "IAsyncInfo.get_Status");
                if (status != AsyncStarted) break;
                // Sleeps 1 ms between polls, so the calling thread stays blocked for the whole
                // operation.
                Thread.Sleep(1);
            }

            if (status == AsyncCompleted) return;
            if (status == AsyncCanceled) throw new OperationCanceledException(api);
            int errorCode;
            ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)GetVtableSlot(info, 8))(info, &errorCode), "IAsyncInfo.get_ErrorCode");
            // A failure HRESULT is negative. If the reported code is not negative, a generic
            // failure code is used instead, so an error status always throws here.
            ThrowIfFailed(errorCode < 0 ? errorCode : unchecked((int)0x80004005), api);
        }
        finally
        {
            Marshal.Release(info);
        }
    }

    /// <summary>
    /// Reads the whole IStream: Seek (slot 5) to the end for its size, back to the start, then Read
    /// (slot 3).
    /// </summary>
    internal static byte[] ReadAllBytes(IntPtr stream)
    {
        var seek = (delegate* unmanaged[Stdcall]<IntPtr, long, uint, ulong*, int>)GetVtableSlot(stream, 5);
        ulong size;
        // Seeking to the end yields the stream size in bytes; the second seek rewinds so the read
        // starts at byte 0.
        ThrowIfFailed(seek(stream, 0, 2 /* STREAM_SEEK_END */, &size), "IStream.Seek");
        ThrowIfFailed(seek(stream, 0, 0 /* STREAM_SEEK_SET */, null), "IStream.Seek");

        // checked makes a stream larger than int.MaxValue throw OverflowException instead of
        // producing a wrong array length.
        var bytes = new byte[checked((int)size)];
        uint read = 0;
        fixed (byte* p = bytes)
        {
            ThrowIfFailed(((delegate* unmanaged[Stdcall]<IntPtr, byte*, uint, uint*, int>)GetVtableSlot(stream, 3))(stream, p, (uint)bytes.Length, &read),
                "IStream.Read");
        }
        // Only one Read is issued; if it returns fewer bytes than the size, only the bytes read
        // are kept.
        return read == bytes.Length ? bytes : bytes[..(int)read];
    }
}

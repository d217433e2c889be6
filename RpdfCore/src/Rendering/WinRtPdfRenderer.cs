/*
 * Loads a PDF through Windows Runtime COM interfaces that are called by raw pointer, and exposes
 * page count, page size and PNG rendering as tasks run on the thread pool. WinRtPdfDocument owns
 * the three COM pointers handed to its constructor and releases each one once in Dispose.
 * WinRtPdfInterop supplies the P/Invoke entry points and the interface IDs. It also has helpers
 * that wrap class names in HSTRINGs, fetch activation factories or instances, read vtable slots,
 * and turn failing HRESULTs into exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Rpdf.Core.Rendering;

public sealed partial class WinRtPdfDocument : IDisposable
{
    /// <summary>
    /// Each field holds one COM reference. Dispose releases it and then sets it to zero, so it is
    /// never released twice.
    /// </summary>
    private IntPtr _iStream;
    private IntPtr _iRandomAccessStream;
    private IntPtr _iPdfDocument;
    private bool _disposed;

    public uint PageCount { get; }
    public bool IsPasswordProtected { get; }

    /// <summary>
    /// A single-slot semaphore, so at most one holder at a time. Dispose disposes it after the COM
    /// pointers are released.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The constructor stores the caller's references as they are, without adding one, so this
    /// object becomes responsible for releasing them.
    /// </summary>
    internal WinRtPdfDocument(IntPtr iStream, IntPtr iRandomAccessStream, IntPtr iPdfDocument, uint pageCount, bool isPasswordProtected)
    {
        _iStream = iStream;
        _iRandomAccessStream = iRandomAccessStream;
        _iPdfDocument = iPdfDocument;
        PageCount = pageCount;
        IsPasswordProtected = isPasswordProtected;
    }

    /// <summary>
    /// 后台线程加载 Pdf 文档
    /// </summary>
    public static Task<WinRtPdfDocument> LoadAsync(byte[] pdfBytes, string? password = null)
    {
        // Task.Run keeps the blocking load off the caller's thread; any exception from the load
        // surfaces when the task is awaited.
        return Task.Run(() => LoadSync(pdfBytes, password));
    }

    /// <summary>
    /// 后台线程获取页面自然大小
    /// </summary>
    public Task<(double Width, double Height)> GetPageSizeAsync(uint pageIndex)
    {
        return Task.Run(() =>
        {
            // Each call gets its own page pointer. The nested finally blocks release the size
            // object first and then the page, even when a call throws.
            nint iPage = WinRtPdfInterop.GetPage(_iPdfDocument, pageIndex);
            try
            {
                nint iSize = WinRtPdfInterop.GetPageSize(iPage);
                try
                {
                    return WinRtPdfInterop.GetSizeProperties(iSize);
                }
                finally { Marshal.Release(iSize); }
            }
            finally { Marshal.Release(iPage); }
        });
    }

    /// <summary>
    /// 后台线程渲染页面。
    /// </summary>
    public Task<byte[]> RenderPageToPngAsync(uint pageIndex, double zoomScale = 1.5, uint? targetMaxWidth = null)
    {
        // The zoom factor and optional maximum width are passed through unchanged to the
        // synchronous renderer on a pool thread.
        return Task.Run(() => RenderPageToPngSync(pageIndex, zoomScale, targetMaxWidth));
    }

    public void Dispose()
    {
        // The flag turns every later Dispose call into a no-op.
        if (_disposed) return;
        _disposed = true;

        // Pointers are released from the document down to the base stream, and only when non-zero.
        if (_iPdfDocument != IntPtr.Zero)
        {
            Marshal.Release(_iPdfDocument);
            _iPdfDocument = IntPtr.Zero;
        }
        if (_iRandomAccessStream != IntPtr.Zero)
        {
            Marshal.Release(_iRandomAccessStream);
            _iRandomAccessStream = IntPtr.Zero;
        }
        if (_iStream != IntPtr.Zero)
        {
            Marshal.Release(_iStream);
            _iStream = IntPtr.Zero;
        }

        _gate.Dispose();
    }
}

// ============================================================================
// 🔌 Windows Runtime (WinRT) COM 互操作二进制桥接内核 (零外部 NuGet 依赖)
// ============================================================================

internal static partial class WinRtPdfInterop
{
    // ----------------- combase / shlwapi / shcore -----------------

    [DllImport("combase.dll", EntryPoint = "RoInitialize")]
    private static extern int RoInitialize(int initType);

    /// <summary>
    /// Every HSTRING made here must be freed with WindowsDeleteString, as the two activation
    /// helpers do in their finally blocks.
    /// </summary>
    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", CharSet = CharSet.Unicode)]
    internal static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, uint length, out IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    internal static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", EntryPoint = "RoActivateInstance")]
    private static extern int RoActivateInstance(IntPtr activatableClassId, out IntPtr instance);

    /// <summary>
    /// This returns a pointer rather than an HRESULT, so a failure shows up as IntPtr.Zero instead
    /// of passing through ThrowIfFailed.
    /// </summary>
    [DllImport("shlwapi.dll", EntryPoint = "SHCreateMemStream")]
    internal static extern IntPtr SHCreateMemStream(byte[] pInit, uint cbInit);

    [DllImport("shcore.dll", EntryPoint = "CreateRandomAccessStreamOverStream")]
    internal static extern int CreateRandomAccessStreamOverStream(IntPtr stream, uint options, ref Guid riid, out IntPtr ppv);

    // ----------------- WinRT 接口 GUID -----------------
    internal static readonly Guid IID_IPdfDocumentStatics = new Guid("433a0b5f-c007-4788-90f2-08143d922599");
    /// <summary>
    /// These IDs must match the Windows Runtime interfaces exactly, or the interface lookups fail.
    /// </summary>
    internal static readonly Guid IID_IPdfDocument = new Guid("ac7ebedd-80fa-4089-846e-81b77ff5a86c");
    internal static readonly Guid IID_IPdfPage = new Guid("9db4b0c8-5320-4cfc-ad76-493fdad0e594");
    internal static readonly Guid IID_IPdfPageRenderOptions = new Guid("3c98056f-b7cf-4c29-9a04-52d90267f425");
    internal static readonly Guid IID_IRandomAccessStream = new Guid("905a0fe1-bc53-11df-8c49-001e4fc686da");
    internal static readonly Guid IID_IAsyncInfo = new Guid("00000036-0000-0000-c000-000000000046");

    // ----------------- 静态工具方法 -----------------

    internal static void EnsureRoInitialized()
    {
        int hr = RoInitialize(1); // RO_INIT_MULTITHREADED
        // Any failing (negative) HRESULT throws except this one value, which is accepted as a
        // usable state.
        if (hr < 0 && hr != unchecked((int)0x80010106))
            Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Reads the vtable pointer stored at the start of the COM object and returns the function
    /// pointer at slotIndex. Nothing checks for null or bounds, so comPtr must be a live interface
    /// pointer and slotIndex must lie inside its vtable.
    /// </summary>
    internal static unsafe IntPtr GetVtableSlot(IntPtr comPtr, int slotIndex)
    {
        var vtable = *(IntPtr**)comPtr;
        return vtable[slotIndex];
    }

    /// <summary>
    /// Wraps className in an HSTRING and requests the factory for interface iid. The HSTRING is
    /// deleted in finally whether or not the lookup fails. The returned pointer carries one
    /// reference that the caller must release.
    /// </summary>
    internal static IntPtr GetActivationFactory(string className, Guid iid)
    {
        int hr = WindowsCreateString(className, (uint)className.Length, out IntPtr hString);
        ThrowIfFailed(hr, "WindowsCreateString");
        try
        {
            hr = RoGetActivationFactory(hString, ref iid, out IntPtr factory);
            ThrowIfFailed(hr, "RoGetActivationFactory(" + className + ")");
            return factory;
        }
        finally
        {
            WindowsDeleteString(hString);
        }
    }

    /// <summary>
    /// Handles the HSTRING the same way as GetActivationFactory, but activates a default instance
    /// of the class instead of returning its factory.
    /// </summary>
    internal static IntPtr ActivateInstance(string className)
    {
        int hr = WindowsCreateString(className, (uint)className.Length, out IntPtr hString);
        ThrowIfFailed(hr, "WindowsCreateString");
        try
        {
            hr = RoActivateInstance(hString, out IntPtr instance);
            ThrowIfFailed(hr, "RoActivateInstance(" + className + ")");
            return instance;
        }
        finally
        {
            WindowsDeleteString(hString);
        }
    }

    /// <summary>
    /// Only negative HRESULTs count as failures, so zero and positive success codes pass. The
    /// message shows the code as eight hex digits; for example, -2147467259 prints as 0x80004005.
    /// </summary>
    internal static void ThrowIfFailed(int hr, string api)
    {
        if (hr < 0)
            throw new ExternalException($"WinRT 调用失败 [{api}]: 0x{hr:X8}", hr);
    }
}

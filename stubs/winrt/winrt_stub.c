/*
 * STAND-IN, not the Windows Runtime. It replaces, on Linux, the Windows exports and the
 * Windows.Data.Pdf objects that Rpdf.Core's WinRtPdfDocument (Rendering/WinRtPdfRenderer*.cs)
 * calls, so that the project's own interop code runs unchanged:
 *   combase.dll  RoInitialize, WindowsCreateString, WindowsDeleteString, RoGetActivationFactory,
 *                RoActivateInstance
 *   shlwapi.dll  SHCreateMemStream
 *   shcore.dll   CreateRandomAccessStreamOverStream
 * It is built as one shared library and copied under the names .NET probes for (combase.dll.so,
 * shlwapi.dll.so, shcore.dll.so); see the Makefile beside it.
 *
 * The objects have the Windows vtable slots and QueryInterface answers for the members the C#
 * calls; every other slot returns E_NOTIMPL. The work is done by poppler-glib with cairo: page
 * count, password, page size in DIPs (points x 96/72), rendering to PNG at the destination size.
 * Differences from Windows: async operations have finished when they are returned (no completion
 * handlers); MediaBox reports poppler's crop box, the only page box poppler-glib exposes; only
 * the PNG encoder is served; a random-access stream answers QueryInterface(IStream) with the
 * stream it wraps, which is how these objects reach each other's bytes.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <cairo.h>
#include <gio/gio.h>
#include <poppler.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t length; uint16_t *chars; } HStringData;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_BOUNDS ((HRESULT)0x8000000B)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define HRESULT_WRONG_PASSWORD ((HRESULT)0x8007052B)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IInspectable = {0xAF86E2E0, 0xB12D, 0x4C6A, {0x9C, 0x5A, 0xD7, 0xAA, 0x65, 0x10, 0x1E, 0x90}};
static const GUID IID_IActivationFactory = {0x00000035, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ISequentialStream = {0x0C733A30, 0x2A1C, 0x11CE, {0xAD, 0xE5, 0x00, 0xAA, 0x00, 0x44, 0x77, 0x3D}};
static const GUID IID_IStream = {0x0000000C, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IRandomAccessStream = {0x905A0FE1, 0xBC53, 0x11DF, {0x8C, 0x49, 0x00, 0x1E, 0x4F, 0xC6, 0x86, 0xDA}};
static const GUID IID_IAsyncInfo = {0x00000036, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPdfDocumentStatics = {0x433A0B5F, 0xC007, 0x4788, {0x90, 0xF2, 0x08, 0x14, 0x3D, 0x92, 0x25, 0x99}};
static const GUID IID_IPdfDocument = {0xAC7EBEDD, 0x80FA, 0x4089, {0x84, 0x6E, 0x81, 0xB7, 0x7F, 0xF5, 0xA8, 0x6C}};
static const GUID IID_IPdfPage = {0x9DB4B0C8, 0x5320, 0x4CFC, {0xAD, 0x76, 0x49, 0x3F, 0xDA, 0xD0, 0xE5, 0x94}};
static const GUID IID_IPdfPageDimensions = {0x22170471, 0x313E, 0x44E8, {0x83, 0x5D, 0x63, 0xA3, 0xE7, 0x62, 0x4A, 0x10}};
static const GUID IID_IPdfPageRenderOptions = {0x3C98056F, 0xB7CF, 0x4C29, {0x9A, 0x04, 0x52, 0xD9, 0x02, 0x67, 0xF4, 0x25}};
static const GUID PngEncoderId = {0x557CF406, 0x1A04, 0x11D3, {0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E}};

static int guid_eq(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* ---- the common object: vtable pointer first, a reference count, its interfaces ---- */

typedef struct Obj Obj;
struct Obj {
    void **vtbl;
    int refs;
    const GUID *iids[3];            /* answered besides IUnknown (and IInspectable for WinRT) */
    int inspectable;
    void (*destroy)(Obj *);
};

static HRESULT not_impl(void) { return E_NOTIMPL; }

static uint32_t obj_add_ref(Obj *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t obj_release(Obj *o)
{
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) {
        if (o->destroy) o->destroy(o);
        free(o);
    }
    return (uint32_t)left;
}

static HRESULT obj_query_interface(Obj *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    int match = guid_eq(iid, &IID_IUnknown) || (o->inspectable && guid_eq(iid, &IID_IInspectable));
    for (int i = 0; i < 3 && !match; i++)
        match = o->iids[i] && guid_eq(iid, o->iids[i]);
    if (!match) { *out = NULL; return E_NOINTERFACE; }
    obj_add_ref(o);
    *out = o;
    return S_OK;
}

/* Vtables list every slot up to the last one served: IUnknown's three, IInspectable's three
 * (GetIids, GetRuntimeClassName, GetTrustLevel) on WinRT objects, then the interface's own. */
#define NI ((void *)not_impl)
#define IUNKNOWN (void *)obj_query_interface, (void *)obj_add_ref, (void *)obj_release
#define IINSPECTABLE IUNKNOWN, NI, NI, NI

static Obj *obj_new(size_t size, void **vtbl, int inspectable, void (*destroy)(Obj *),
                    const GUID *a, const GUID *b, const GUID *c)
{
    Obj *o = calloc(1, size);
    if (!o) return NULL;
    o->vtbl = vtbl;
    o->refs = 1;
    o->inspectable = inspectable;
    o->destroy = destroy;
    o->iids[0] = a; o->iids[1] = b; o->iids[2] = c;
    return o;
}

#define VCALL(obj, slot, type) ((type)((*(void ***)(obj))[slot]))
typedef HRESULT (*QueryInterfaceFn)(void *, const GUID *, void **);
typedef uint32_t (*ReleaseFn)(void *);
#define COM_RELEASE(p) VCALL(p, 2, ReleaseFn)(p)

/* ---- IStream over memory (SHCreateMemStream) ---- */

typedef struct { Obj base; uint8_t *data; size_t size, cap, pos; } MemStream;

static void mem_destroy(Obj *o) { free(((MemStream *)o)->data); }

static HRESULT mem_read(MemStream *s, void *pv, uint32_t cb, uint32_t *read)
{
    size_t n = s->pos < s->size ? s->size - s->pos : 0;
    if (n > cb) n = cb;
    memcpy(pv, s->data + s->pos, n);
    s->pos += n;
    if (read) *read = (uint32_t)n;
    return n < cb ? 1 /* S_FALSE */ : S_OK;
}

static HRESULT mem_write(MemStream *s, const void *pv, uint32_t cb, uint32_t *written)
{
    if (s->pos + cb > s->cap) {
        size_t cap = (s->pos + cb) * 2;
        uint8_t *grown = realloc(s->data, cap);
        if (!grown) return E_OUTOFMEMORY;
        s->data = grown;
        s->cap = cap;
    }
    if (s->pos > s->size) memset(s->data + s->size, 0, s->pos - s->size);
    memcpy(s->data + s->pos, pv, cb);
    s->pos += cb;
    if (s->pos > s->size) s->size = s->pos;
    if (written) *written = cb;
    return S_OK;
}

static HRESULT mem_seek(MemStream *s, int64_t move, uint32_t origin, uint64_t *newPos)
{
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)s->pos : origin == 2 ? (int64_t)s->size : -1;
    if (base < 0 || base + move < 0) return E_INVALIDARG;
    s->pos = (size_t)(base + move);
    if (newPos) *newPos = s->pos;
    return S_OK;
}

static void *mem_vtbl[] = {IUNKNOWN, (void *)mem_read, (void *)mem_write, (void *)mem_seek,
                           NI, NI, NI, NI, NI, NI, NI, NI};

EXPORT void *SHCreateMemStream(const uint8_t *init, uint32_t cb)
{
    MemStream *s = (MemStream *)obj_new(sizeof(MemStream), mem_vtbl, 0, mem_destroy,
                                        &IID_ISequentialStream, &IID_IStream, NULL);
    if (!s) return NULL;
    if (cb > 0) {
        s->data = malloc(cb);
        if (!s->data) { free(s); return NULL; }
        memcpy(s->data, init, cb);
    }
    s->size = s->cap = cb;
    return s;
}

/* Reads a whole IStream (of this library or another copy of it) through its vtable. */
static uint8_t *stream_read_all(void *stream, size_t *length)
{
    typedef HRESULT (*SeekFn)(void *, int64_t, uint32_t, uint64_t *);
    typedef HRESULT (*ReadFn)(void *, void *, uint32_t, uint32_t *);
    uint64_t size = 0;
    uint32_t read = 0;
    if (VCALL(stream, 5, SeekFn)(stream, 0, 2, &size) < 0 || VCALL(stream, 5, SeekFn)(stream, 0, 0, NULL) < 0)
        return NULL;
    uint8_t *data = malloc(size ? size : 1);
    if (data && VCALL(stream, 3, ReadFn)(stream, data, (uint32_t)size, &read) < 0) { free(data); return NULL; }
    *length = read;
    return data;
}

/* ---- IRandomAccessStream over an IStream (CreateRandomAccessStreamOverStream) ---- */

typedef struct { Obj base; void *stream; } RandomAccessStream;

static void ras_destroy(Obj *o) { COM_RELEASE(((RandomAccessStream *)o)->stream); }

static HRESULT ras_query_interface(RandomAccessStream *r, const GUID *iid, void **out)
{
    if (out && guid_eq(iid, &IID_IStream))
        return VCALL(r->stream, 0, QueryInterfaceFn)(r->stream, iid, out);
    return obj_query_interface(&r->base, iid, out);
}

/* IRandomAccessStream's own members are not called by the project. */
static void *ras_vtbl[] = {(void *)ras_query_interface, (void *)obj_add_ref, (void *)obj_release, NI, NI, NI};

EXPORT HRESULT CreateRandomAccessStreamOverStream(void *stream, uint32_t options, const GUID *riid, void **ppv)
{
    (void)options;
    if (!stream || !ppv) return E_POINTER;
    RandomAccessStream *r = (RandomAccessStream *)obj_new(sizeof(RandomAccessStream), ras_vtbl, 1,
                                                          ras_destroy, &IID_IRandomAccessStream, NULL, NULL);
    if (!r) return E_OUTOFMEMORY;
    void *own;
    if (VCALL(stream, 0, QueryInterfaceFn)(stream, &IID_IStream, &own) < 0) { free(r); return E_INVALIDARG; }
    r->stream = own;
    HRESULT hr = ras_query_interface(r, riid, ppv);
    obj_release(&r->base);
    return hr;
}

/* ---- HSTRING ---- */

EXPORT HRESULT WindowsCreateString(const uint16_t *source, uint32_t length, void **hstring)
{
    if (!hstring) return E_INVALIDARG;
    *hstring = NULL;
    if (length == 0) return S_OK;           /* the empty string is the NULL HSTRING */
    if (!source) return E_POINTER;
    HStringData *h = malloc(sizeof(HStringData));
    if (!h) return E_OUTOFMEMORY;
    h->chars = malloc((length + 1) * sizeof(uint16_t));
    if (!h->chars) { free(h); return E_OUTOFMEMORY; }
    memcpy(h->chars, source, length * sizeof(uint16_t));
    h->chars[length] = 0;
    h->length = length;
    *hstring = h;
    return S_OK;
}

EXPORT HRESULT WindowsDeleteString(void *hstring)
{
    HStringData *h = hstring;
    if (h) { free(h->chars); free(h); }
    return S_OK;
}

static int hstring_is(const HStringData *h, const char *ascii)
{
    size_t n = strlen(ascii);
    if (!h || h->length != n) return 0;
    for (size_t i = 0; i < n; i++)
        if (h->chars[i] != (uint16_t)ascii[i]) return 0;
    return 1;
}

EXPORT HRESULT RoInitialize(int initType) { (void)initType; return S_OK; }

/* ---- IAsyncOperation<PdfDocument> / IAsyncAction, with IAsyncInfo as a tear-off ---- */

enum { AsyncStarted, AsyncCompleted, AsyncCanceled, AsyncError };

typedef struct { Obj base; int status; HRESULT error; Obj *result; } AsyncOp;
typedef struct { Obj base; AsyncOp *owner; } AsyncInfo;

static void async_destroy(Obj *o) { if (((AsyncOp *)o)->result) obj_release(((AsyncOp *)o)->result); }
static void info_destroy(Obj *o) { obj_release(&((AsyncInfo *)o)->owner->base); }

static HRESULT info_get_status(AsyncInfo *i, int *status) { *status = i->owner->status; return S_OK; }
static HRESULT info_get_error_code(AsyncInfo *i, HRESULT *code) { *code = i->owner->error; return S_OK; }

static void *info_vtbl[] = {IINSPECTABLE, NI, (void *)info_get_status, (void *)info_get_error_code, NI, NI};

static HRESULT async_query_interface(AsyncOp *op, const GUID *iid, void **out)
{
    if (!out || !guid_eq(iid, &IID_IAsyncInfo))
        return obj_query_interface(&op->base, iid, out);
    AsyncInfo *info = (AsyncInfo *)obj_new(sizeof(AsyncInfo), info_vtbl, 1, info_destroy,
                                           &IID_IAsyncInfo, NULL, NULL);
    if (!info) return E_OUTOFMEMORY;
    obj_add_ref(&op->base);
    info->owner = op;
    *out = info;
    return S_OK;
}

static HRESULT operation_get_results(AsyncOp *op, void **result)
{
    if (op->status != AsyncCompleted) return op->error < 0 ? op->error : E_FAIL;
    obj_add_ref(op->result);
    *result = op->result;
    return S_OK;
}

static HRESULT action_get_results(AsyncOp *op) { return op->status == AsyncCompleted ? S_OK : op->error; }

#define IASYNC (void *)async_query_interface, (void *)obj_add_ref, (void *)obj_release, NI, NI, NI, NI, NI
static void *operation_vtbl[] = {IASYNC, (void *)operation_get_results};
static void *action_vtbl[] = {IASYNC, (void *)action_get_results};

/* A finished operation: result (taken over) on success, or the failing HRESULT. */
static AsyncOp *async_finished(int isAction, Obj *result, HRESULT error)
{
    AsyncOp *op = (AsyncOp *)obj_new(sizeof(AsyncOp), isAction ? action_vtbl : operation_vtbl, 1, async_destroy,
                                     NULL, NULL, NULL);
    if (!op) { if (result) obj_release(result); return NULL; }
    op->status = error < 0 ? AsyncError : AsyncCompleted;
    op->error = error < 0 ? error : S_OK;
    op->result = result;
    return op;
}

/* ---- PdfPageDimensions, PdfPageRenderOptions ---- */

typedef struct { float x, y, width, height; } Rect;
typedef struct { float width, height; } Size;

typedef struct { Obj base; Rect mediaBox; } PageDimensions;

static HRESULT dims_get_media_box(PageDimensions *d, Rect *rect) { *rect = d->mediaBox; return S_OK; }

typedef struct { Obj base; uint32_t width; GUID encoder; } RenderOptions;

static HRESULT options_put_width(RenderOptions *o, uint32_t value) { o->width = value; return S_OK; }
static HRESULT options_put_encoder(RenderOptions *o, GUID value) { o->encoder = value; return S_OK; }

static void *dims_vtbl[] = {IINSPECTABLE, (void *)dims_get_media_box, NI, NI, NI, NI};
static void *options_vtbl[] = {IINSPECTABLE, NI, NI, NI, (void *)options_put_width, NI, NI, NI, NI, NI, NI, NI,
                               (void *)options_put_encoder};

EXPORT HRESULT RoActivateInstance(void *classId, void **instance)
{
    if (!instance) return E_POINTER;
    *instance = NULL;
    if (!hstring_is(classId, "Windows.Data.Pdf.PdfPageRenderOptions")) return REGDB_E_CLASSNOTREG;
    Obj *o = obj_new(sizeof(RenderOptions), options_vtbl, 1, NULL,
                     &IID_IPdfPageRenderOptions, NULL, NULL);
    if (!o) return E_OUTOFMEMORY;
    *instance = o;
    return S_OK;
}

/* ---- PdfDocument and PdfPage ---- */

typedef struct { Obj base; PopplerDocument *doc; uint8_t isProtected; } PdfDocument;
typedef struct { Obj base; PdfDocument *owner; PopplerPage *page; } PdfPage;

static const double DipsPerPoint = 96.0 / 72.0;

static void document_destroy(Obj *o) { g_object_unref(((PdfDocument *)o)->doc); }
static void page_destroy(Obj *o)
{
    g_object_unref(((PdfPage *)o)->page);
    obj_release(&((PdfPage *)o)->owner->base);
}

static HRESULT page_get_size(PdfPage *p, Size *size)
{
    double w, h;
    poppler_page_get_size(p->page, &w, &h);
    size->width = (float)(w * DipsPerPoint);
    size->height = (float)(h * DipsPerPoint);
    return S_OK;
}

static HRESULT page_get_dimensions(PdfPage *p, void **dimensions)
{
    PageDimensions *d = (PageDimensions *)obj_new(sizeof(PageDimensions), dims_vtbl, 1, NULL,
                                                  &IID_IPdfPageDimensions, NULL, NULL);
    if (!d) return E_OUTOFMEMORY;
    PopplerRectangle box;
    poppler_page_get_crop_box(p->page, &box);
    d->mediaBox = (Rect){(float)(box.x1 * DipsPerPoint), (float)(box.y1 * DipsPerPoint),
                         (float)((box.x2 - box.x1) * DipsPerPoint), (float)((box.y2 - box.y1) * DipsPerPoint)};
    *dimensions = d;
    return S_OK;
}

static cairo_status_t png_to_stream(void *stream, const unsigned char *data, unsigned int length)
{
    typedef HRESULT (*WriteFn)(void *, const void *, uint32_t, uint32_t *);
    return VCALL(stream, 4, WriteFn)(stream, data, length, NULL) < 0 ? CAIRO_STATUS_WRITE_ERROR : CAIRO_STATUS_SUCCESS;
}

/* Renders on white as PNG, DestinationWidth wide (else the page's width in DIPs), the height
 * following the page's aspect. */
static HRESULT render_png(PdfPage *p, void *randomAccessStream, RenderOptions *options)
{
    if (!guid_eq(&options->encoder, &PngEncoderId)) return E_NOTIMPL;
    double w, h;
    poppler_page_get_size(p->page, &w, &h);
    double width = options->width ? options->width : w * DipsPerPoint;
    double height = width * h / w;
    int pw = (int)(width + 0.5), ph = (int)(height + 0.5);
    if (pw < 1) pw = 1;
    if (ph < 1) ph = 1;

    void *stream;
    if (VCALL(randomAccessStream, 0, QueryInterfaceFn)(randomAccessStream, &IID_IStream, &stream) < 0)
        return E_INVALIDARG;
    cairo_surface_t *surface = cairo_image_surface_create(CAIRO_FORMAT_ARGB32, pw, ph);
    cairo_t *cr = cairo_create(surface);
    cairo_set_source_rgb(cr, 1, 1, 1);
    cairo_paint(cr);
    cairo_scale(cr, pw / w, ph / h);
    poppler_page_render(p->page, cr);
    cairo_destroy(cr);
    cairo_status_t status = cairo_surface_write_to_png_stream(surface, png_to_stream, stream);
    cairo_surface_destroy(surface);
    COM_RELEASE(stream);
    return status == CAIRO_STATUS_SUCCESS ? S_OK : E_FAIL;
}

static HRESULT page_render_with_options(PdfPage *p, void *randomAccessStream, RenderOptions *options, void **action)
{
    if (!randomAccessStream || !options || !action) return E_POINTER;
    AsyncOp *op = async_finished(1, NULL, render_png(p, randomAccessStream, options));
    if (!op) return E_OUTOFMEMORY;
    *action = op;
    return S_OK;
}

static void *page_vtbl[] = {IINSPECTABLE, NI, (void *)page_render_with_options, NI, NI,
                            (void *)page_get_size, (void *)page_get_dimensions, NI, NI};

static HRESULT document_get_page(PdfDocument *d, uint32_t index, void **page)
{
    if (!page) return E_POINTER;
    if (index >= (uint32_t)poppler_document_get_n_pages(d->doc)) return E_BOUNDS;
    PdfPage *p = (PdfPage *)obj_new(sizeof(PdfPage), page_vtbl, 1, page_destroy,
                                    &IID_IPdfPage, NULL, NULL);
    if (!p) return E_OUTOFMEMORY;
    p->page = poppler_document_get_page(d->doc, (int)index);
    obj_add_ref(&d->base);
    p->owner = d;
    *page = p;
    return S_OK;
}

static HRESULT document_get_page_count(PdfDocument *d, uint32_t *count)
{
    *count = (uint32_t)poppler_document_get_n_pages(d->doc);
    return S_OK;
}

static HRESULT document_get_is_password_protected(PdfDocument *d, uint8_t *value)
{
    *value = d->isProtected;
    return S_OK;
}

static void *document_vtbl[] = {IINSPECTABLE, (void *)document_get_page, (void *)document_get_page_count,
                                (void *)document_get_is_password_protected};

/* Through a GInputStream: Debian 12's poppler-glib frees its memory stream before trying a wrong
 * password a second time, in poppler_document_new_from_bytes and _from_data alike. */
static PopplerDocument *open_bytes(GBytes *bytes, const char *password, GError **error)
{
    GInputStream *in = g_memory_input_stream_new_from_bytes(bytes);
    PopplerDocument *doc = poppler_document_new_from_stream(in, (goffset)g_bytes_get_size(bytes), password, NULL, error);
    g_object_unref(in);
    return doc;
}

/* Opens the bytes with poppler: protected means it does not open without a password. */
static HRESULT open_document(void *randomAccessStream, const HStringData *password, Obj **result)
{
    void *stream;
    if (!randomAccessStream) return E_POINTER;
    if (VCALL(randomAccessStream, 0, QueryInterfaceFn)(randomAccessStream, &IID_IStream, &stream) < 0)
        return E_INVALIDARG;
    size_t length = 0;
    uint8_t *data = stream_read_all(stream, &length);
    COM_RELEASE(stream);
    if (!data) return E_FAIL;
    GBytes *bytes = g_bytes_new_take(data, length);

    GError *error = NULL;
    PopplerDocument *doc = open_bytes(bytes, NULL, &error);
    int isProtected = !doc && error && error->code == POPPLER_ERROR_ENCRYPTED;
    if (isProtected && password) {
        g_clear_error(&error);
        char *utf8 = g_utf16_to_utf8(password->chars, password->length, NULL, NULL, NULL);
        doc = open_bytes(bytes, utf8 ? utf8 : "", &error);
        g_free(utf8);
    }
    g_bytes_unref(bytes);
    if (!doc) {
        HRESULT hr = error && error->code == POPPLER_ERROR_ENCRYPTED ? HRESULT_WRONG_PASSWORD : E_FAIL;
        g_clear_error(&error);
        return hr;
    }

    PdfDocument *d = (PdfDocument *)obj_new(sizeof(PdfDocument), document_vtbl, 1, document_destroy,
                                            &IID_IPdfDocument, NULL, NULL);
    if (!d) { g_object_unref(doc); return E_OUTOFMEMORY; }
    d->doc = doc;
    d->isProtected = (uint8_t)isProtected;
    *result = &d->base;
    return S_OK;
}

/* ---- IPdfDocumentStatics, the activation factory of Windows.Data.Pdf.PdfDocument ---- */

static HRESULT load_async(const HStringData *password, void *randomAccessStream, void **operation)
{
    if (!operation) return E_POINTER;
    Obj *document = NULL;
    HRESULT hr = open_document(randomAccessStream, password, &document);
    AsyncOp *op = async_finished(0, document, hr);
    if (!op) return E_OUTOFMEMORY;
    *operation = op;
    return S_OK;
}

static HRESULT statics_load_from_stream(Obj *self, void *stream, void **operation)
{
    (void)self;
    return load_async(NULL, stream, operation);
}

static HRESULT statics_load_from_stream_with_password(Obj *self, void *stream, void *password, void **operation)
{
    static const uint16_t empty = 0;
    HStringData none = {0, (uint16_t *)&empty};
    (void)self;
    return load_async(password ? password : &none, stream, operation);
}

static void *statics_vtbl[] = {IINSPECTABLE, NI, NI, (void *)statics_load_from_stream,
                               (void *)statics_load_from_stream_with_password};

EXPORT HRESULT RoGetActivationFactory(void *classId, const GUID *iid, void **factory)
{
    if (!factory) return E_POINTER;
    *factory = NULL;
    if (!hstring_is(classId, "Windows.Data.Pdf.PdfDocument")) return REGDB_E_CLASSNOTREG;
    Obj *statics = obj_new(sizeof(Obj), statics_vtbl, 1, NULL,
                           &IID_IActivationFactory, &IID_IPdfDocumentStatics, NULL);
    if (!statics) return E_OUTOFMEMORY;
    HRESULT hr = obj_query_interface(statics, iid, factory);
    obj_release(statics);
    return hr;
}

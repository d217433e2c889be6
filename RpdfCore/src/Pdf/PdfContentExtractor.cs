/*
 * Runs a page's content-stream operators in order and collects three kinds of output into a
 * PageExtractResult: text spans with position, size, font and fill colour; horizontal or vertical
 * line segments from stroked paths and thin filled rectangles; and image XObjects. ExtractPage
 * joins the page's content streams, builds a font cache from the page resources and passes both to
 * ProcessContentStream. ProcessContentStream tracks the CTM through q/Q/cm and the text matrices
 * through BT/Tm/Td/T*, and recurses into form XObjects through InvokeXObject. All levels share one
 * ExtractContext, which holds the crop origin, a running span counter and the form nesting depth.
 * Positions are reported relative to the crop box's left edge and measured downward from its top
 * edge.
 */
using System.Text;
using System.Buffers.Binary;
using System.IO.Compression;

namespace Rpdf.Core.Pdf;

/// <summary>
/// Executes PDF content-stream operators to collect text spans with accurate positions,
/// vector line segments, and raster image XObjects.
///
/// Key correctness guarantees:
///   • Ordering follows the actual painting order in the content stream (no Y-sort).
///   • CTM is tracked through q/Q/cm so image and form XObject positions are exact.
///   • Text matrix (Tm) is tracked through BT/ET/Tf/Td/Tm/T* so span X/Y is exact.
///   • Only image draws (Do with Subtype=Image) produce ExtractedImage entries, so
///     decorative rules drawn as filled rects do not pollute the image list.
/// </summary>
public static partial class PdfContentExtractor
{
    /// <summary>
    /// Affine matrix [A B C D E F] in PDF row-vector form, so a point (x, y) maps to (A·x + C·y +
    /// E, B·x + D·y + F).
    /// </summary>
    private readonly struct Matrix2D
    {
        public static readonly Matrix2D Identity = new(1, 0, 0, 1, 0, 0);
        public readonly double A, B, C, D, E, F;

        public Matrix2D(double a, double b, double c, double d, double e, double f)
        { A = a; B = b; C = c; D = d; E = e; F = f; }

        // row-vector convention: result = m1 * m2  (apply m1 first)
        public static Matrix2D Multiply(in Matrix2D m1, in Matrix2D m2) => new(
            m1.A * m2.A + m1.B * m2.C,
            m1.A * m2.B + m1.B * m2.D,
            m1.C * m2.A + m1.D * m2.C,
            m1.C * m2.B + m1.D * m2.D,
            m1.E * m2.A + m1.F * m2.C + m2.E,
            m1.E * m2.B + m1.F * m2.D + m2.F);

        /// <summary>
        /// Example: with A=2, D=2, E=10, F=20 and B=C=0, the point (1, 1) maps to (12, 22).
        /// </summary>
        public (double X, double Y) Transform(double x, double y) =>
            (A * x + C * y + E, B * x + D * y + F);
    }

    /// <summary>
    /// State that q saves and Q restores. Matrix2D is a readonly struct and FontKey is a string, so
    /// the memberwise copy made by Clone is fully independent of the original.
    /// </summary>
    private sealed class GraphicsState
    {
        public Matrix2D Ctm = Matrix2D.Identity;
        public string FontKey = string.Empty;
        /// <summary>
        /// Applies until a Tf sets a size. HorizScale is a percentage, and 100 means no horizontal
        /// scaling.
        /// </summary>
        public double FontSize = 11;
        public double HorizScale = 100;
        public double CharSpace;
        public double WordSpace;
        public double Leading;
        public double Rise;
        /// <summary>
        /// Packed 0xRRGGBB fill colour. It is changed only by rg, g and k, so stroke-colour and
        /// colour-space operators leave it as it is.
        /// </summary>
        public uint FillRgb = 0x2B2A28;

        public GraphicsState Clone() => (GraphicsState)MemberwiseClone();
    }

    /// <summary>
    /// One instance is shared by the page stream and every nested form call, so SpanOrder keeps
    /// counting across forms and FormDepth reflects the current nesting.
    /// </summary>
    private sealed class ExtractContext
    {
        public required PdfDocumentParser Doc;
        public required PageExtractResult Result;
        /// <summary>
        /// Together with CropMaxY, converts device coordinates into crop-relative ones: x −
        /// CropMinX, and CropMaxY − y so that values grow downward.
        /// </summary>
        public required double CropMinX;
        public required double CropMaxY;
        public int SpanOrder;
        public int FormDepth;
    }

    public static PageExtractResult ExtractPage(PdfDocumentParser doc, PdfPageNode page)
    {
        // The box is read as [llx lly urx ury]. Width and height are clamped to at least 1, so a
        // degenerate box still yields a positive size; for example [0 0 595.28 841.89] gives
        // 595.28 × 841.89.
        double[] box = page.CropBox;
        double pageWidth = Math.Max(1, box[2] - box[0]);
        double pageHeight = Math.Max(1, box[3] - box[1]);

        var result = new PageExtractResult
        {
            PageNumber = page.PageNumber,
            WidthPt = pageWidth,
            HeightPt = pageHeight
        };

        // A page with no decodable contents returns a result that carries only its number and
        // size.
        byte[] contentBytes = CombinePageContents(doc, page);
        if (contentBytes.Length == 0)
            return result;

        var ctx = new ExtractContext
        {
            Doc = doc,
            Result = result,
            CropMinX = box[0],
            CropMaxY = box[3]
        };

        // Built from the page resources only; each form builds its own cache from its own
        // resources.
        var fontCache = BuildFontCache(doc, page.Resources);
        ProcessContentStream(contentBytes, page.Resources, fontCache,
            Matrix2D.Identity, ctx);

        return result;
    }

    // ─── Content stream helpers ───────────────────────────────────────────────

    private static byte[] CombinePageContents(PdfDocumentParser doc, PdfPageNode page)
    {
        // Contents may be a single stream or an array of streams. Anything else, and array items
        // that do not resolve to streams, contribute nothing.
        var contentsRef = doc.Resolve(page.Dict.Get("Contents"));
        if (contentsRef is null)
            return Array.Empty<byte>();

        using var ms = new MemoryStream();
        if (contentsRef is PdfStream single)
        {
            byte[] d = doc.DecodeStream(single);
            ms.Write(d, 0, d.Length);
        }
        else if (contentsRef is PdfArray arr)
        {
            foreach (var item in arr.Items)
            {
                if (doc.Resolve(item) is PdfStream part)
                {
                    byte[] d = doc.DecodeStream(part);
                    ms.Write(d, 0, d.Length);
                    // A newline goes between parts so that a token ending one stream cannot join
                    // with the first token of the next stream.
                    ms.WriteByte((byte)'\n');
                }
            }
        }
        return ms.ToArray();
    }

    // ─── Font cache ───────────────────────────────────────────────────────────

    private static Dictionary<string, PdfFontInfo> BuildFontCache(PdfDocumentParser doc, PdfDict resources)
    {
        // Resource names are compared as exact, case-sensitive keys.
        var cache = new Dictionary<string, PdfFontInfo>(StringComparer.Ordinal);
        if (doc.Resolve(resources.Get("Font")) is not PdfDict fontDict)
            return cache;

        foreach (var entry in fontDict.Entries)
        {
            // Entries that are not dictionaries are skipped. A later Tf that names one of them
            // falls back to a default PdfFontInfo in EmitTextString.
            if (doc.Resolve(entry.Value) is PdfDict fd)
                cache[entry.Key] = PdfFontDecoder.BuildFont(fd, doc);
        }
        return cache;
    }

    // ─── Core content stream processor ───────────────────────────────────────

    private static void ProcessContentStream(
        byte[] contentBytes,
        PdfDict resources,
        Dictionary<string, PdfFontInfo> fonts,
        Matrix2D initialCtm,
        ExtractContext ctx,
        GraphicsState? inheritedState = null)
    {
        // Reads in content-stream mode. Operands build up in the list until an operator object
        // arrives.
        var lexer = new PdfLexer(contentBytes, 0);
        var operands = new List<PdfObject>(16);
        // The stack belongs to this call, so a Q inside a form cannot pop a state saved by its
        // caller.
        var gsStack = new Stack<GraphicsState>();
        // A form starts from the state in force where it is drawn (colour, text state), with its
        // own matrix.
        var gs = inheritedState?.Clone() ?? new GraphicsState();
        // The CTM is always replaced by initialCtm, even when the rest of the state is inherited,
        // because the form's own matrix has already been folded into it.
        gs.Ctm = initialCtm;

        // Text object state
        Matrix2D tm = Matrix2D.Identity;   // text matrix
        // tlm marks the start of the current line. Td, TD, T*, ' and " move it and then reset tm
        // to it, while showing text moves only tm.
        Matrix2D tlm = Matrix2D.Identity;  // text line matrix
        // Text-showing operators outside BT…ET are ignored.
        bool inTextObject = false;

        // Path state for line extraction
        var pathPoints = new List<(double X, double Y)>();
        // Rectangles are kept apart from line segments because FlushPathLines treats them by their
        // size.
        var pathRects = new List<(double X, double Y, double W, double H)>();
        // The current point is updated only by m and l. Operand counts are checked only against
        // the minimum, and the last operands are used.
        double currentPathX = 0, currentPathY = 0;

        while (true)
        {
            PdfObject obj = lexer.ReadObject(resolveStreamLength: null, contentStreamMode: true);
            if (obj is null)
            {
                // A null result with input still remaining is skipped. Parsing ends only when the
                // lexer reaches the end of the bytes.
                if (lexer.Position >= lexer.Length) break;
                continue;
            }

            if (obj is not PdfOperator op)
            {
                operands.Add(obj);
                continue;
            }

            switch (op.Name)
            {
                // ── Inline image: skip raw bytes ──────────────────────────
                case "BI":
                    // Skips the inline image data so that its binary bytes are not lexed as
                    // operators.
                    lexer.SkipInlineImage();
                    break;

                // ── Graphics state ────────────────────────────────────────
                case "q":
                    gsStack.Push(gs.Clone());
                    break;

                case "Q":
                    // A Q with no matching q is ignored instead of emptying the state.
                    if (gsStack.Count > 0) gs = gsStack.Pop();
                    break;

                // New CTM = m × CTM, so m is applied to points first. Example: with the CTM
                // translating by (100, 200), "2 0 0 2 0 0 cm" gives (2, 0, 0, 2, 100, 200), and
                // the point (1, 1) maps to (102, 202).
                case "cm"://缩放，平移矩阵
                    if (operands.Count >= 6)
                    {
                        var m = new Matrix2D(
                            operands[^6].AsDouble(), operands[^5].AsDouble(),
                            operands[^4].AsDouble(), operands[^3].AsDouble(),
                            operands[^2].AsDouble(), operands[^1].AsDouble());
                        gs.Ctm = Matrix2D.Multiply(m, gs.Ctm);
                    }
                    break;

                // ── Color ─────────────────────────────────────────────────
                case "rg":
                    // Components are taken as 0..1 values; RgbFromDoubles rounds and clamps them.
                    if (operands.Count >= 3)
                        gs.FillRgb = RgbFromDoubles(operands[^3].AsDouble(), operands[^2].AsDouble(), operands[^1].AsDouble());
                    break;

                case "g":
                    if (operands.Count >= 1)
                    {
                        double v = operands[^1].AsDouble();
                        gs.FillRgb = RgbFromDoubles(v, v, v);
                    }
                    break;

                // CMYK is converted channel by channel as (1−c)(1−k) and so on. For example c=0,
                // m=1, y=1, k=0 gives (1, 0, 0), which is 0xFF0000.
                case "k"://和g/rg类似，只是有4个颜色值
                    if (operands.Count >= 4)
                    {
                        double c = operands[^4].AsDouble(), m = operands[^3].AsDouble();
                        double y = operands[^2].AsDouble(), k = operands[^1].AsDouble();
                        gs.FillRgb = RgbFromDoubles(
                            (1 - c) * (1 - k), (1 - m) * (1 - k), (1 - y) * (1 - k));
                    }
                    break;

                // ── Text object ───────────────────────────────────────────
                case "BT":
                    // Each text object starts with both matrices at identity, so positions from an
                    // earlier BT…ET do not carry over.
                    inTextObject = true;
                    tm = Matrix2D.Identity;
                    tlm = Matrix2D.Identity;
                    break;

                case "ET":
                    inTextObject = false;
                    break;

                // ── Text state ────────────────────────────────────────────
                case "Tf":
                    // Only a name operand is accepted. The size is taken as an absolute value,
                    // with 11 passed as the fallback for AsDouble.
                    if (operands.Count >= 2 && operands[^2] is PdfName fontName)
                    {
                        gs.FontKey = fontName.Value;
                        gs.FontSize = Math.Abs(operands[^1].AsDouble(11));
                    }
                    break;

                case "Tc":
                    if (operands.Count >= 1) gs.CharSpace = operands[^1].AsDouble();
                    break;
                case "Tw":
                    if (operands.Count >= 1) gs.WordSpace = operands[^1].AsDouble();
                    break;
                case "Tz":
                    if (operands.Count >= 1) gs.HorizScale = operands[^1].AsDouble(100);
                    break;
                case "TL":
                    if (operands.Count >= 1) gs.Leading = operands[^1].AsDouble();
                    break;
                case "Ts":
                    if (operands.Count >= 1) gs.Rise = operands[^1].AsDouble();
                    break;

                // ── Text positioning ──────────────────────────────────────
                case "Tm":
                    if (operands.Count >= 6)
                    {
                        // Tm sets both matrices absolutely and is not combined with their previous
                        // values.
                        tlm = new Matrix2D(
                            operands[^6].AsDouble(), operands[^5].AsDouble(),
                            operands[^4].AsDouble(), operands[^3].AsDouble(),
                            operands[^2].AsDouble(), operands[^1].AsDouble());
                        tm = tlm;
                    }
                    break;

                case "Td":
                    if (operands.Count >= 2)
                    {
                        var td = new Matrix2D(1, 0, 0, 1, operands[^2].AsDouble(), operands[^1].AsDouble());
                        // The offset is applied in text space, so it is scaled by tlm. Example:
                        // tlm = (2, 0, 0, 2, 50, 700) and "10 -12 Td" give E = 70 and F = 676.
                        tlm = Matrix2D.Multiply(td, tlm);
                        tm = tlm;
                    }
                    break;

                case "TD":
                    if (operands.Count >= 2)
                    {
                        double ty = operands[^1].AsDouble();
                        // TD also sets the leading to −ty, so a following T* repeats the same
                        // vertical step; "0 -14 TD" sets Leading to 14.
                        gs.Leading = -ty;
                        var tD = new Matrix2D(1, 0, 0, 1, operands[^2].AsDouble(), ty);
                        tlm = Matrix2D.Multiply(tD, tlm);
                        tm = tlm;
                    }
                    break;

                case "T*":
                {
                    // move to next line: translate by (0, -leading) in Tlm
                    var tStar = new Matrix2D(1, 0, 0, 1, 0, -gs.Leading);
                    // Moves to the next line by −Leading in text space. With a Leading of 0 the
                    // line stays in place.
                    tlm = Matrix2D.Multiply(tStar, tlm);
                    tm = tlm;
                    break;
                }

                // ── Text showing ──────────────────────────────────────────
                case "Tj":
                    if (inTextObject && operands.Count >= 1 && operands[^1] is PdfString ps1)
                        EmitTextString(ps1, gs, ref tm, fonts, ctx);
                    break;

                case "'":
                    if (inTextObject && operands.Count >= 1 && operands[^1] is PdfString ps2)
                    {
                        // ' acts as T* followed by Tj.
                        var tStar2 = new Matrix2D(1, 0, 0, 1, 0, -gs.Leading);
                        tlm = Matrix2D.Multiply(tStar2, tlm);
                        tm = tlm;
                        EmitTextString(ps2, gs, ref tm, fonts, ctx);
                    }
                    break;

                case "\"":
                    if (inTextObject && operands.Count >= 3 && operands[^1] is PdfString ps3)
                    {
                        // " first sets word spacing and then character spacing from its first two
                        // operands, and then acts like '.
                        gs.WordSpace = operands[^3].AsDouble();
                        gs.CharSpace = operands[^2].AsDouble();
                        var tStar3 = new Matrix2D(1, 0, 0, 1, 0, -gs.Leading);
                        tlm = Matrix2D.Multiply(tStar3, tlm);
                        tm = tlm;
                        EmitTextString(ps3, gs, ref tm, fonts, ctx);
                    }
                    break;

                case "TJ":
                    if (inTextObject && operands.Count >= 1 && operands[^1] is PdfArray arr)
                    {
                        foreach (var item in arr.Items)
                        {
                            // Each string element emits its own span and moves tm, so one TJ can
                            // produce several spans.
                            if (item is PdfString frag)
                                EmitTextString(frag, gs, ref tm, fonts, ctx);
                            else if (item is PdfInt or PdfReal)
                            {
                                // Negative numbers advance; positive numbers pull back (PDF spec 9.4.3).
                                // Kerning steps offset the next glyph horizontally.
                                double adj = -item.AsDouble() / 1000.0 * gs.FontSize * (gs.HorizScale / 100);
                                // Example: −250 with a 10 pt font at 100 % scale gives adj = 2.5
                                // text units to the right, and +120 gives −1.2.
                                var shift = new Matrix2D(1, 0, 0, 1, adj, 0);
                                tm = Matrix2D.Multiply(shift, tm);
                            }
                        }
                    }
                    break;

                // ── Path construction ─────────────────────────────────────
                case "m":
                    if (operands.Count >= 2)
                    {
                        // m moves only the current point. Segments already collected from earlier
                        // subpaths stay until the path is painted.
                        currentPathX = operands[^2].AsDouble();
                        currentPathY = operands[^1].AsDouble();
                    }
                    break;

                case "l":
                    if (operands.Count >= 2)
                    {
                        double lx = operands[^2].AsDouble(), ly = operands[^1].AsDouble();
                        // Each segment is stored as its own pair of points, so the stroke pass can
                        // walk the list two at a time; m only moves the current point.
                        pathPoints.Add((currentPathX, currentPathY));
                        // Each segment is stored as its own pair of points.
                        pathPoints.Add((lx, ly));
                        currentPathX = lx;
                        currentPathY = ly;
                    }
                    break;

                case "re":
                    if (operands.Count >= 4)
                    {
                        // Stored as raw x, y, w, h in user space. Negative widths or heights are
                        // normalised later through min and max.
                        pathRects.Add((
                            operands[^4].AsDouble(), operands[^3].AsDouble(),
                            operands[^2].AsDouble(), operands[^1].AsDouble()));
                    }
                    break;

                // ── Path painting (stroke) ────────────────────────────────
                case "B*":
                case "b*":
                case "B":
                case "S":
                case "b":
                case "s":
                    // Points are stored untransformed, so the CTM in force when the path is
                    // painted is the one applied. b, b* and s add no closing segment here.
                    FlushPathLines(pathPoints, pathRects, gs.Ctm, stroke: true, ctx);
                    pathPoints.Clear();
                    pathRects.Clear();
                    break;

                // ── Path painting (fill) ──────────────────────────────────
                case "f*":
                case "F":
                case "f":
                    // In fill mode only thin rectangles become lines; line segments built with m
                    // and l are dropped.
                    FlushPathLines(pathPoints, pathRects, gs.Ctm, stroke: false, ctx);
                    pathPoints.Clear();
                    pathRects.Clear();
                    break;

                case "n":
                    // n discards the path without output, for example the paths used only for
                    // clipping.
                    pathPoints.Clear();
                    pathRects.Clear();
                    break;

                // ── XObject invocation ────────────────────────────────────
                case "Do":
                    // The name is looked up in the resources of the stream being run, which is the
                    // form's own resources inside a form.
                    if (operands.Count >= 1 && operands[^1] is PdfName xoName)
                        InvokeXObject(xoName.Value, resources, gs, ctx);
                    break;
            }

            // Operands are cleared after every operator, including ones the switch does not
            // handle, so stray operands never reach the next operator.
            operands.Clear();
        }
    }

    // ─── Text emission ────────────────────────────────────────────────────────

    private static void EmitTextString(
        PdfString ps,
        GraphicsState gs,
        ref Matrix2D tm,
        Dictionary<string, PdfFontInfo> fonts,
        ExtractContext ctx)
    {
        // An unknown font key falls back to a default PdfFontInfo, and the text is decoded and
        // measured with that instead.
        if (!fonts.TryGetValue(gs.FontKey, out var font))
            font = new PdfFontInfo();

        // The width is in thousandths of a text-space unit, which is why it is divided by 1000
        // below.
        var (text, rawWidthUnits) = font.DecodeAndMeasure(ps.RawBytes);

        double scale = gs.HorizScale / 100.0;
        // Example: 5000 units at 12 pt and Tz 100 give 60 units. A CharSpace of 0.5 over 10
        // decoded characters adds 5 more.
        double advancement = (rawWidthUnits / 1000.0) * gs.FontSize * scale;

        // character spacing
        if (text.Length > 0)
            advancement += gs.CharSpace * text.Length * scale;
        // word spacing: added for each single-byte code 32, as in PDF spec 9.3.3
        if (!font.IsTwoByte)
            advancement += gs.WordSpace * ps.RawBytes.AsSpan().Count((byte)32) * scale;


        // Text that is empty or only whitespace, counting U+00A0 as a space, produces no span, but
        // tm still advances below.
        if (!string.IsNullOrEmpty(text) && !string.IsNullOrWhiteSpace(text.Replace('\u00A0', ' ')))
        {
            // effective transform: text space → device space
            var effective = Matrix2D.Multiply(tm, gs.Ctm);

            // Example: with a crop box of [0 0 595 842] and F = 800, the span's Y is 42.
            double x = effective.E - ctx.CropMinX;
            double y = ctx.CropMaxY - effective.F;

            // Font size in device space = text-space font size scaled by the length of the effective x-axis.
            double deviceFontSize = Math.Sqrt(effective.A * effective.A + effective.B * effective.B) * gs.FontSize;
            // Example: Tf 1 together with Tm 12 0 0 12 gives an x-axis length of 12, so the size
            // is 12. A scaled size below 1 falls back to the Tf size.
            if (deviceFontSize < 1.0) deviceFontSize = Math.Abs(gs.FontSize);

            // Horizontal extent in device space.
            double deviceWidth = Math.Abs(advancement * Math.Sqrt(effective.A * effective.A + effective.B * effective.B));

            // Order comes from the counter shared across forms, so spans are numbered in the order
            // they are painted, even through nested forms.
            ctx.Result.TextSpans.Add(new ExtractedTextSpan
            {
                X = x,
                Y = y,
                Width = deviceWidth,
                FontSize = deviceFontSize,
                Text = CleanControlChars(text),
                FontName = NormalizeDisplayFontName(font.BaseFont),
                IsBold = font.IsBold,
                IsItalic = font.IsItalic,
                ColorRgb = gs.FillRgb,
                Order = ctx.SpanOrder++
            });
        }

        // advance the text matrix regardless of whether we emitted
        tm = Matrix2D.Multiply(new Matrix2D(1, 0, 0, 1, advancement, 0), tm);
    }

    // ─── Vector lines ─────────────────────────────────────────────────────────

    private static void FlushPathLines(
        List<(double X, double Y)> points,
        List<(double X, double Y, double W, double H)> rects,
        Matrix2D ctm,
        bool stroke,
        ExtractContext ctx)
    {
        // Segments are read two points at a time; a leftover odd point is ignored.
        if (stroke)
        {
            for (int i = 0; i + 1 < points.Count; i += 2)
            {
                var p1 = ctm.Transform(points[i].X, points[i].Y);
                var p2 = ctm.Transform(points[i + 1].X, points[i + 1].Y);
                AddLine(p1.X, p1.Y, p2.X, p2.Y, ctx);
            }
        }

        // Only two opposite corners are transformed, so under rotation or shear the box is spanned
        // by those two corners alone.
        foreach (var (rx, ry, rw, rh) in rects)
        {
            var c1 = ctm.Transform(rx, ry);
            var c2 = ctm.Transform(rx + rw, ry + rh);

            double pageX1 = Math.Min(c1.X, c2.X);
            double pageX2 = Math.Max(c1.X, c2.X);
            double pageY1 = Math.Min(c1.Y, c2.Y);  // bottom in PDF
            double pageY2 = Math.Max(c1.Y, c2.Y);  // top in PDF

            // w and h are in device units. In fill mode a 200 × 0.5 rectangle becomes one
            // horizontal line at mid-height, a 2 × 40 rectangle becomes one vertical line, and
            // anything else becomes nothing.
            double w = pageX2 - pageX1;
            double h = pageY2 - pageY1;

            // A stroked rectangle narrower or shorter than 6 emits nothing. A 100 × 20 rectangle
            // emits its four sides.
            if (stroke && w >= 6 && h >= 6)
            {
                // stroked rect → emit four sides
                AddLine(pageX1, pageY1, pageX2, pageY1, ctx);  // bottom
                AddLine(pageX1, pageY2, pageX2, pageY2, ctx);  // top
                AddLine(pageX1, pageY1, pageX1, pageY2, ctx);  // left
                AddLine(pageX2, pageY1, pageX2, pageY2, ctx);  // right
            }
            else if (!stroke)
            {
                // Thin filled rect: emit as a line along its longest axis.
                if (h > 0 && h <= 3 && w >= 12)
                    AddLine(pageX1, (pageY1 + pageY2) * 0.5, pageX2, (pageY1 + pageY2) * 0.5, ctx);
                else if (w > 0 && w <= 3 && h >= 10)
                    AddLine((pageX1 + pageX2) * 0.5, pageY1, (pageX1 + pageX2) * 0.5, pageY2, ctx);
            }
        }
    }

    /// <summary>
    /// Converts a segment to crop-relative, downward-growing coordinates and keeps it only if
    /// ExtractedLine reports it as horizontal or vertical; diagonals are dropped.
    /// </summary>
    private static void AddLine(double x1, double y1, double x2, double y2, ExtractContext ctx)
    {
        var line = new ExtractedLine
        {
            X1 = x1 - ctx.CropMinX,
            Y1 = ctx.CropMaxY - y1,
            X2 = x2 - ctx.CropMinX,
            Y2 = ctx.CropMaxY - y2
        };
        if (line.IsHorizontal || line.IsVertical)
            ctx.Result.Lines.Add(line);
    }

    // ─── XObject handling ─────────────────────────────────────────────────────

    private static void InvokeXObject(string name, PdfDict resources, GraphicsState gs, ExtractContext ctx)
    {
        // A missing XObject dictionary or name makes Do do nothing.
        if (ctx.Doc.Resolve(resources.Get("XObject")) is not PdfDict xobjects)
            return;

        if (ctx.Doc.Resolve(xobjects.Get(name)) is not PdfStream xobj)
            return;

        string subtype = xobj.Dict.GetName("Subtype");

        // Nesting is capped at depth 6. A form drawn deeper than that is skipped together with
        // everything inside it.
        if (subtype == "Form" && ctx.FormDepth < 6)
        {
            ctx.FormDepth++;
            // finally restores the depth even if processing the nested form throws.
            try
            {
                // Apply form Matrix before descending.
                var innerCtm = gs.Ctm;
                if (ctx.Doc.Resolve(xobj.Dict.Get("Matrix")) is PdfArray formMatrix && formMatrix.Count >= 6)
                {
                    var fm = new Matrix2D(
                        formMatrix[0].AsDouble(), formMatrix[1].AsDouble(),
                        formMatrix[2].AsDouble(), formMatrix[3].AsDouble(),
                        formMatrix[4].AsDouble(), formMatrix[5].AsDouble());
                    // The form matrix is applied before the CTM in force at the Do.
                    innerCtm = Matrix2D.Multiply(fm, gs.Ctm);
                }

                // A form without its own Resources uses its caller's resources.
                var formResources = ctx.Doc.Resolve(xobj.Dict.Get("Resources")) as PdfDict ?? resources;
                var formFonts = BuildFontCache(ctx.Doc, formResources);
                byte[] formBytes = ctx.Doc.DecodeStream(xobj);
                // gs is passed as the inherited state, so fill colour and text state carry into
                // the form. The form works on a clone, so its changes do not come back to the
                // caller.
                ProcessContentStream(formBytes, formResources, formFonts, innerCtm, ctx, gs);
            }
            finally
            {
                ctx.FormDepth--;
            }
            return;
        }

        if (subtype == "Image")
            ExtractImageXObject(xobj, gs.Ctm, ctx);
    }

    /// <summary>
    /// Maps the image's unit square through the CTM to get its placement. JPEG data is stored as
    /// is; 8-bit gray or RGB Flate or unfiltered data becomes a PNG; any other final filter adds
    /// nothing.
    /// </summary>
    private static void ExtractImageXObject(PdfStream stm, Matrix2D ctm, ExtractContext ctx)
    {
        int width = stm.Dict.GetInt("Width") ?? 0;
        int height = stm.Dict.GetInt("Height") ?? 0;
        // Images with a width or height of 1 or less are skipped, and so are images where either
        // value is missing, since it defaults to 0.
        if (width <= 1 || height <= 1) return;

        // Unit square [0,1]×[0,1] in image space → device space bounding box
        var c0 = ctm.Transform(0, 0);
        // Example: with cm 200 0 0 100 50 600, the corners are (50, 600) and (250, 700), giving x
        // = 50 − CropMinX, y = CropMaxY − 700, w = 200 and h = 100. A flipped matrix still gives
        // the top-left corner through min and max.
        var c1 = ctm.Transform(1, 1);

        double x = Math.Min(c0.X, c1.X) - ctx.CropMinX;
        double y = ctx.CropMaxY - Math.Max(c0.Y, c1.Y);
        double w = Math.Abs(c1.X - c0.X);
        double h = Math.Abs(c1.Y - c0.Y);

        if (w < 4 || h < 4) return;  // too small (decoration glyph etc.)

        // Determine the last filter to know the final encoding
        string? lastFilter = ctx.Doc.Resolve(stm.Dict.Get("Filter")) is PdfName fn ? fn.Value : null;
        // When Filter is an array, its last entry decides the final encoding.
        if (lastFilter is null && ctx.Doc.Resolve(stm.Dict.Get("Filter")) is PdfArray fArr && fArr.Count > 0)
            lastFilter = ctx.Doc.Resolve(fArr[^1]) is PdfName ln ? ln.Value : null;

        // DecodeStream's output is stored as the JPEG file.
        if (lastFilter is "DCTDecode" or "DCT")
        {
            // Pass the JPEG bytes through unchanged
            ctx.Result.Images.Add(new ExtractedImage
            {
                X = x, Y = y, WidthPt = w, HeightPt = h,
                PixelWidth = width, PixelHeight = height,
                ImageBytes = ctx.Doc.DecodeStream(stm),   // filters before DCT undone; DCT passes through
                MimeType = "image/jpeg"
            });
            return;
        }

        // For FlateDecode (or no filter) — decode pixels and produce a PNG
        if (lastFilter is "FlateDecode" or "Fl" or null)
        {
            // Get color space info
            string? csName = ctx.Doc.Resolve(stm.Dict.Get("ColorSpace")) is PdfName csn ? csn.Value : null;
            // A component depth other than 8 drops the image.
            int bpc = stm.Dict.GetInt("BitsPerComponent") ?? 8;
            if (bpc != 8)
                return;  // only 8 bits per component are handled

            // Only colour spaces given as names are recognised. A colour-space array resolves to
            // something other than a name, leaves csName null and is skipped.
            int comps = csName switch
            {
                "DeviceGray" or "G" => 1,
                "DeviceRGB" or "RGB" => 3,
                _ => 0   // other color spaces are not handled
            };
            if (comps == 0) return;

            byte[] pixels = ctx.Doc.DecodeStream(stm);
            // Example: 100 × 50 RGB needs 15000 bytes. Shorter data drops the image, while longer
            // data is accepted.
            int expected = width * height * comps;
            if (pixels.Length < expected) return;

            // Produce PNG bytes
            byte[] png = EncodeRawToPng(width, height, comps, pixels);
            ctx.Result.Images.Add(new ExtractedImage
            {
                X = x, Y = y, WidthPt = w, HeightPt = h,
                PixelWidth = width, PixelHeight = height,
                ImageBytes = png,
                MimeType = "image/png"
            });
        }
    }

    // ─── PNG encoder ──────────────────────────────────────────────────────────

    // WritePngChunk 写入一个 PNG 数据块
    //  包含块长度 + 类型 + 数据 + CRC 校验
    private static void WritePngChunk(Stream s, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // The length field counts the data only, not the type or the CRC, and is written
        // big-endian.
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);

        // type bytes 4字节
        s.Write(type);

        //  实际数据
        if (!data.IsEmpty) s.Write(data);
        // The CRC covers the type and the data but not the length. It starts from all ones and is
        // inverted at the end, as PNG's CRC-32 requires.
        uint crc = 0xFFFFFFFFu;
        crc = UpdateCrc32(crc, type);
        crc = UpdateCrc32(crc, data);
        crc ^= 0xFFFFFFFFu;
        Span<byte> crcBuf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBuf, crc);
        s.Write(crcBuf);
    }

    // UpdateCrc32 CRC32 校验计算（逐字节）
    private static uint UpdateCrc32(uint crc, ReadOnlySpan<byte> bytes)
    {

        // 把每一个字节b都异或到crc中
        foreach (byte b in bytes)
        {
            // Bit-at-a-time reflected CRC-32. The running value is passed in, so calls chain: type
            // first, then data.
            crc ^= b;

            // 逐字节打乱，具体步骤为：
            // 1.循环8次，每次处理一个字节的一位
            // 2.最低位为1时，右移一位后，与一个多项式常数异或（对应二项式模运算）
            // 3.最低位为0时，仅右移一位
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;


        }
        // Returns the raw register; the caller applies the final inversion.
        return crc;

    }

    /// <summary>
    /// Each 0..1 component is scaled by 255, rounded and clamped, so values outside the range
    /// saturate. Example: (1, 0.5, 0) gives 255, 128 (Math.Round rounds 127.5 to the even 128) and
    /// 0, which is 0xFF8000.
    /// </summary>
    private static uint RgbFromDoubles(double r, double g, double b)
    {
        uint ri = (uint)Math.Clamp((int)Math.Round(r * 255), 0, 255);
        uint gi = (uint)Math.Clamp((int)Math.Round(g * 255), 0, 255);
        uint bi = (uint)Math.Clamp((int)Math.Round(b * 255), 0, 255);
        return (ri << 16) | (gi << 8) | bi;
    }

    /// <summary>
    /// Drops everything up to the first '+', then maps names containing any of five substrings,
    /// checked in order and ignoring case, to fixed display names. Example: "XYZ+Foo-Bold" becomes
    /// "Foo-Bold" and is returned unchanged when no substring matches.
    /// </summary>
    private static string NormalizeDisplayFontName(string baseFont)
    {
        string name = baseFont.IndexOf('+') >= 0
            ? baseFont[(baseFont.IndexOf('+') + 1)..]
            : baseFont;

        if (name.Contains("Deng", StringComparison.OrdinalIgnoreCase))
            return "等线";
        if (name.Contains("SimHei", StringComparison.OrdinalIgnoreCase))
            return "黑体";
        if (name.Contains("SimSun", StringComparison.OrdinalIgnoreCase))
            return "宋体";
        if (name.Contains("YaHei", StringComparison.OrdinalIgnoreCase))
            return "微软雅黑";
        if (name.Contains("Kai", StringComparison.OrdinalIgnoreCase))
            return "楷体";

        // An empty or whitespace-only name gets the same default as the first substring case.
        return string.IsNullOrWhiteSpace(name) ? "等线" : name;
    }

    private static string CleanControlChars(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Remove control chars < space except tab; keep CJK and accented text
            if (c >= 0x20 || c == '\t') sb.Append(c);
        }
        return sb.ToString();
    }
}

/*
 * Turns each page's raw text spans, vector line segments and images into an ordered list of
 * editable blocks. Every page is extracted first so that one body font size can be estimated for
 * the whole document. Each page then goes through these steps: spans are clustered into visual
 * lines, ruled grids are detected and filled with spans, the remaining lines are scanned for
 * whitespace-aligned columns, and whatever is left becomes paragraphs with heading roles. Table
 * builders set Consumed on the visual lines they take, and later steps skip those lines, so grid
 * tables must run before whitespace tables and both must run before paragraphs. Blocks are
 * collected with a Y key and sorted by it at the end.
 */
using System.Text;
using Rpdf.Core.Model;

namespace Rpdf.Core.Pdf;

/// <summary>
/// 将 PDF 的碎片化原始版面（文本片段、矢量线段、图片）结构化识别为可编辑的块：
/// 段落（含标题/正文）、表格（网格 / 空白列对齐两种策略）、图片。
/// 结果写入 <see cref="EditableDocument"/>。
/// </summary>
public static class PdfLayoutAnalyzer
{
    /// <summary>
    /// A null options argument falls back to defaults. All pages are extracted before any blocks
    /// are built, because the heading thresholds depend on a font size measured across every page.
    /// </summary>
    public static EditableDocument Analyze(PdfDocumentParser parser, LayoutAnalysisOptions? options = null)
    {
        options ??= new LayoutAnalysisOptions();
        var document = new EditableDocument
        {
            Title = string.IsNullOrWhiteSpace(parser.Title) ? "PDF 文档" : parser.Title,
            Author = string.IsNullOrWhiteSpace(parser.Author) ? "Rpdf" : parser.Author
        };

        var raw = new List<PageExtractResult>(parser.Pages.Count);
        foreach (var page in parser.Pages)
            raw.Add(PdfContentExtractor.ExtractPage(parser, page));

        var bodySize = EstimateBodyFontSize(raw);

        foreach (var page in raw)
        {
            var editablePage = new EditablePage { PageNumber = page.PageNumber, WidthPt = page.WidthPt, HeightPt = page.HeightPt };
            BuildPageBlocks(page, editablePage, bodySize, options);
            document.Pages.Add(editablePage);
        }

        return document;
    }

    /// <summary>
    /// Builds a histogram keyed by font size, rounded after clamping to 6..48 and weighted by
    /// character count. Example: 200 characters at 10.4pt and 20 at 16pt give buckets 10→200 and
    /// 16→20, so the result is 10. With no spans the result is 11. In a tie, the stable sort
    /// returns the bucket that was created first.
    /// </summary>
    private static double EstimateBodyFontSize(List<PageExtractResult> pages)
    {
        var histogram = new Dictionary<int, int>();
        foreach (var page in pages)
            foreach (var span in page.TextSpans)
            {
                var key = (int)Math.Round(Math.Clamp(span.FontSize, 6, 48));
                histogram[key] = histogram.GetValueOrDefault(key) + span.Text.Length;
            }

        if (histogram.Count == 0) return 11;
        return histogram.OrderByDescending(kv => kv.Value).First().Key;
    }

    private static void BuildPageBlocks(PageExtractResult page, EditablePage target, double bodyFontSize, LayoutAnalysisOptions options)
    {
        var visualLines = ClusterVisualLines(page.TextSpans);
        var extraBlocks = new List<(double Y, DocBlock Block)>();

        // 图片
        foreach (var image in page.Images)
            extraBlocks.Add((image.Y, new ImageBlock
            {
                ImageBytes = image.ImageBytes,
                MimeType = image.MimeType,
                WidthPt = image.WidthPt,
                HeightPt = image.HeightPt,
                PixelWidth = image.PixelWidth,
                PixelHeight = image.PixelHeight,
                Alignment = DocAlignment.Center
            }));

        // 网格表格
        if (options.RecognizeTables)
        {
            // Grid tables are detected before whitespace tables, so the lines a grid consumes then
            // break any whitespace-table run.
            var grids = DetectGridRegions(page.Lines);
            foreach (var grid in grids)
            {
                // A null table leaves its lines unconsumed, and they become paragraphs. A kept
                // table is keyed by the Y of its first row line.
                var table = BuildTableFromGrid(grid, visualLines, page.TextSpans);
                if (table != null)
                    extraBlocks.Add((grid.MinY, table));
            }

            // 空白列对齐（课程表等无线框表格）
            DetectWhitespaceTables(visualLines, extraBlocks);
        }

        // 段落
        BuildParagraphs(visualLines.Where(l => !l.Consumed).OrderBy(l => l.Y).ToList(), page.WidthPt, bodyFontSize,
            options.MergeParagraphs, extraBlocks);

        // OrderBy is stable, so blocks with equal Y keep their insertion order: images, grid
        // tables, whitespace tables, then paragraphs.
        foreach (var block in extraBlocks.OrderBy(b => b.Y))
            target.Blocks.Add(block.Block);

        // Runs only when nothing at all was produced, so every page ends up with at least one
        // block.
        if (target.Blocks.Count == 0)
            target.Blocks.Add(ParagraphBlock.FromText("（本页暂无可提取的文本内容，可能为纯扫描图像页）",
                ParagraphRole.Normal, 10.5, false, DocAlignment.Left, 0x6E6A63u, "等线"));
    }

    // ---------- 文本行聚类 ----------

    private sealed class VisualLine
    {
        /// <summary>
        /// Set once from the span that created the line and never updated as other spans join, so
        /// the line's anchor cannot drift.
        /// </summary>
        public double Y { get; set; }
        public List<ExtractedTextSpan> Spans { get; } = new();
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double AvgFontSize { get; set; }
        public bool Consumed { get; set; }
    }

    /// <summary>
    /// Greedy first-fit grouping. Spans are taken in Y-then-X order, and each joins the first
    /// existing line whose anchor Y is within max(2.8, 0.42 × font size). Whitespace-only spans are
    /// dropped. Afterwards each line's spans are sorted by X and the line's extents and average
    /// size are computed.
    /// </summary>
    private static List<VisualLine> ClusterVisualLines(List<ExtractedTextSpan> spans)
    {
        var ordered = spans.Where(s => !string.IsNullOrWhiteSpace(s.Text))
            .OrderBy(s => s.Y).ThenBy(s => s.X).ToList();
        var lines = new List<VisualLine>();
        foreach (var span in ordered)
        {
            VisualLine? line = null;
            // Example: a 10pt span gets 4.2, and a 5pt span gets the 2.8 floor.
            var tolerance = Math.Max(2.8, span.FontSize * 0.42);
            foreach (var existing in lines)
                if (Math.Abs(existing.Y - span.Y) <= tolerance)
                {
                    line = existing;
                    break;
                }

            if (line == null)
            {
                line = new VisualLine { Y = span.Y };
                lines.Add(line);
            }

            line.Spans.Add(span);
        }

        foreach (var line in lines)
        {
            // A span with a smaller X can join a line after spans to its right, so sorting by X is
            // needed before the extents and the left-to-right splitting that callers rely on.
            line.Spans.Sort((a, b) => a.X.CompareTo(b.X));
            line.MinX = line.Spans.Min(s => s.X);
            line.MaxX = line.Spans.Max(s => s.X + s.Width);
            line.AvgFontSize = line.Spans.Average(s => s.FontSize);
        }

        lines.Sort((a, b) => a.Y.CompareTo(b.Y));
        return lines;
    }

    // ---------- 矩形网格检测 ----------

    private sealed class GridRegion
    {
        /// <summary>
        /// Both lists are sorted ascending. The Min/Max accessors assume they are not empty;
        /// regions are only created with at least three entries in each.
        /// </summary>
        public List<double> RowYs { get; } = new();
        public List<double> ColXs { get; } = new();
        public double MinY => RowYs[0];
        public double MaxY => RowYs[^1];
        public double MinX => ColXs[0];
        public double MaxX => ColXs[^1];
    }

    /// <summary>
    /// Needs at least three horizontal and three vertical segments. Row and column coordinates are
    /// clustered within 3pt. The scan then extends runs of adjacent row lines for as long as some
    /// vertical segment spans each gap. A run of three or more row lines, which gives two or more
    /// bands, becomes a region if the verticals reaching into it cluster to at least three column
    /// Xs.
    /// </summary>
    private static List<GridRegion> DetectGridRegions(List<ExtractedLine> lines)
    {
        var horizontals = lines.Where(l => l.IsHorizontal)
            .Select(l => (Y: (l.Y1 + l.Y2) * 0.5, X0: Math.Min(l.X1, l.X2), X1: Math.Max(l.X1, l.X2)))
            .OrderBy(l => l.Y).ToList();
        var verticals = lines.Where(l => l.IsVertical)
            .Select(l => (X: (l.X1 + l.X2) * 0.5, Y0: Math.Min(l.Y1, l.Y2), Y1: Math.Max(l.Y1, l.Y2)))
            .OrderBy(l => l.X).ToList();

        var regions = new List<GridRegion>();
        if (horizontals.Count < 3 || verticals.Count < 3)
            return regions;

        // 按水平线 Y 聚类为候选行
        var rowYs = ClusterCoords(horizontals.Select(h => h.Y), 3.0);
        var colXs = ClusterCoords(verticals.Select(v => v.X), 3.0);
        if (rowYs.Count < 3 || colXs.Count < 3)
            return regions;

        // 在候选行序列中，找连续且被竖线覆盖的子序列，形成矩形网格块
        int i = 0;
        while (i < rowYs.Count - 1)
        {
            int end = i + 1;
            while (end < rowYs.Count)
            {
                // 两条相邻水平线之间是否有竖线跨越
                bool covered = verticals.Any(v =>
                    v.Y0 <= rowYs[end - 1] + 4 && v.Y1 >= rowYs[end] - 4);
                if (!covered) break;
                end++;
            }

            // end - i is the number of row lines in the run.
            if (end - i >= 3)
            {
                var minY = rowYs[i];
                var maxY = rowYs[end - 1];
                var cols = ClusterCoords(
                    verticals.Where(v => v.Y1 >= minY + 4 && v.Y0 <= maxY - 4).Select(v => v.X), 3.0);
                if (cols.Count >= 3)
                {
                    var region = new GridRegion();
                    for (int r = i; r < end; r++)
                        region.RowYs.Add(rowYs[r]);
                    region.ColXs.AddRange(cols);
                    regions.Add(region);
                }
            }

            // end is always at least i + 1, so the next search starts at the first row line after
            // this run.
            i = Math.Max(i + 1, end);
        }

        return regions;
    }

    /// <summary>
    /// Merges sorted values into clusters. Each value within tolerance of the last cluster replaces
    /// it with the average of the two, not the mean of all members. Example with tolerance 3: 100,
    /// 102 and 104.5 give 101, and then 104.5 starts a new cluster because |101 - 104.5| = 3.5.
    /// </summary>
    private static List<double> ClusterCoords(IEnumerable<double> coords, double tolerance)
    {
        var list = new List<double>();
        foreach (var value in coords.OrderBy(x => x))
        {
            if (list.Count == 0 || Math.Abs(list[^1] - value) > tolerance)
                list.Add(value);
            else
                list[^1] = (list[^1] + value) * 0.5;
        }

        return list;
    }

    /// <summary>
    /// A cell takes a span when the span's Y falls in the row band padded by 2pt and an anchor
    /// point, X + min(0.3 × width, 8), falls in the column padded by 2pt. Example: a span at X = 98
    /// with width 40 is anchored at 106. Because of the padding, a span within 2pt of a shared
    /// border can match both neighbouring cells. The first row is marked as the header, and columns
    /// are given a width of at least 24pt.
    /// </summary>
    private static TableBlock? BuildTableFromGrid(GridRegion grid, List<VisualLine> visualLines, List<ExtractedTextSpan> allSpans)
    {
        int rowCount = grid.RowYs.Count - 1;
        int colCount = grid.ColXs.Count - 1;
        if (rowCount < 1 || colCount < 2)
            return null;

        var table = new TableBlock();
        for (int c = 0; c < colCount; c++)
            table.ColumnWidthsPt.Add(Math.Max(24, grid.ColXs[c + 1] - grid.ColXs[c]));

        int filledCells = 0;
        var matchedSpans = new HashSet<ExtractedTextSpan>();

        for (int r = 0; r < rowCount; r++)
        {
            double yTop = grid.RowYs[r] - 2;
            double yBot = grid.RowYs[r + 1] + 2;
            var row = new TableRowData { IsHeader = r == 0 };

            for (int c = 0; c < colCount; c++)
            {
                double xLeft = grid.ColXs[c] - 2;
                double xRight = grid.ColXs[c + 1] + 2;

                var cellSpans = allSpans
                    .Where(s => !string.IsNullOrWhiteSpace(s.Text) && s.Y >= yTop && s.Y <= yBot && (s.X + Math.Min(s.Width * 0.3, 8)) >= xLeft && (s.X + Math.Min(s.Width * 0.3, 8)) <= xRight)
                    .OrderBy(s => s.Y).ThenBy(s => s.X).ToList();

                var cell = new TableCellData();
                if (cellSpans.Count > 0)
                {
                    filledCells++;
                    foreach (var s in cellSpans) matchedSpans.Add(s);
                    // Re-clusters the cell's spans so that text spread over several visual lines
                    // gives one paragraph per line.
                    var cellLines = ClusterVisualLines(cellSpans);
                    foreach (var cl in cellLines)
                    {
                        var paragraph = BuildParagraphFromSpans(cl.Spans, DocAlignment.Left);
                        paragraph.SpaceAfterPt = 1;
                        cell.Paragraphs.Add(paragraph);
                    }
                }
                else
                {
                    // An empty cell still gets one empty paragraph, so every cell has content.
                    cell.Paragraphs.Add(ParagraphBlock.FromText(string.Empty,
                        ParagraphRole.Normal, 10, false, DocAlignment.Left, 0x2B2A28u, "等线"));
                }

                row.Cells.Add(cell);
            }

            table.Rows.Add(row);
        }

        // With fewer than two non-empty cells the grid is discarded, and no lines are marked as
        // consumed.
        if (filledCells < 2)
            return null;

        // 标记被表格消费的视觉行
        foreach (var line in visualLines)
            if (line.Spans.Count > 0 && line.Spans.All(s => matchedSpans.Contains(s)))
                line.Consumed = true;

        return table;
    }

    // ---------- 空白列对齐表格 ----------

    private static void DetectWhitespaceTables(List<VisualLine> lines, List<(double Y, DocBlock Block)> output)
    {
        // Collects runs of consecutive lines that each split into two or more gap-separated
        // groups. A consumed line or a single-group line ends the current run. Candidates are
        // cleared after every flush, including rejected ones, and the lines of a rejected run stay
        // unconsumed for paragraphs.
        var candidates = new List<(VisualLine Line, List<(double X, List<ExtractedTextSpan> Group)> Cells)>();

        void FlushCandidate()
        {
            if (candidates.Count < 2) return;
            int maxCols = candidates.Max(c => c.Cells.Count);
            if (maxCols < 2 || maxCols > 12) return;
            // The run must have at least two lines and a widest line of 2 to 12 groups, and at
            // least 70% of its lines must have that many groups. Example: 10 lines need 7 at full
            // width.
            if (candidates.Count(c => c.Cells.Count == maxCols) < candidates.Count * 0.7) return;

            // Each column start is the smallest X of that column among the full-width lines.
            var columnStarts = new List<double>();
            foreach (var c in candidates.Where(c => c.Cells.Count == maxCols))
            {
                if (columnStarts.Count == 0)
                    columnStarts.AddRange(c.Cells.Select(x => x.X));
                else
                    for (int i = 0; i < maxCols; i++)
                        columnStarts[i] = Math.Min(columnStarts[i], c.Cells[i].X);
            }

            var table = new TableBlock();
            for (int col = 0; col < maxCols; col++)
            {
                // A column is as wide as the distance to the next start, at least 48pt; the last
                // column is fixed at 100pt.
                double width = col + 1 < maxCols ? Math.Max(48, columnStarts[col + 1] - columnStarts[col]) : 100;
                table.ColumnWidthsPt.Add(width);
            }

            for (int r = 0; r < candidates.Count; r++)
            {
                var row = new TableRowData { IsHeader = r == 0 };
                var (line, cells) = candidates[r];
                line.Consumed = true;
                for (int col = 0; col < maxCols; col++)
                {
                    var cell = new TableCellData();
                    // Shorter lines fill columns by group index from the left, not by X; their
                    // trailing cells stay empty.
                    if (col < cells.Count)
                    {
                        var para = BuildParagraphFromSpans(cells[col].Group, DocAlignment.Left);
                        para.SpaceAfterPt = 1;
                        cell.Paragraphs.Add(para);
                    }
                    else
                    {
                        cell.Paragraphs.Add(ParagraphBlock.FromText(string.Empty,
                            ParagraphRole.Normal, 10, false, DocAlignment.Left, 0x2B2A28u, "等线"));
                    }

                    row.Cells.Add(cell);
                }

                table.Rows.Add(row);
            }

            // The table's sort key is the Y of the run's first line.
            output.Add((candidates[0].Line.Y, table));
        }

        foreach (var line in lines)
        {
            if (line.Consumed)
            {
                // A line taken by a grid table breaks the run, so a whitespace table never spans a
                // grid.
                FlushCandidate();
                candidates.Clear();
                continue;
            }

            var cells = SplitLineByLargeGaps(line);
            if (cells.Count >= 2)
            {
                candidates.Add((line, cells));
            }
            else
            {
                FlushCandidate();
                candidates.Clear();
            }
        }

        FlushCandidate();
    }

    /// <summary>
    /// Splits wherever the gap from the furthest right edge seen so far reaches max(16, 1.6 ×
    /// average size). Example: at 12pt the threshold is 19.2. Measuring from the furthest edge
    /// keeps overlapping spans from producing false gaps. Each group is keyed by the X of its first
    /// span.
    /// </summary>
    private static List<(double X, List<ExtractedTextSpan> Group)> SplitLineByLargeGaps(VisualLine line)
    {
        var groups = new List<(double X, List<ExtractedTextSpan> Group)>();
        if (line.Spans.Count == 0) return groups;

        double gapThreshold = Math.Max(16, line.AvgFontSize * 1.6);
        var current = new List<ExtractedTextSpan> { line.Spans[0] };
        double currentEnd = line.Spans[0].X + line.Spans[0].Width;

        for (int i = 1; i < line.Spans.Count; i++)
        {
            var span = line.Spans[i];
            if (span.X - currentEnd >= gapThreshold)
            {
                groups.Add((current[0].X, current));
                current = new List<ExtractedTextSpan> { span };
            }
            else
            {
                current.Add(span);
            }

            currentEnd = Math.Max(currentEnd, span.X + span.Width);
        }

        groups.Add((current[0].X, current));
        return groups;
    }

    // ---------- 段落构建 ----------

    private static void BuildParagraphs(List<VisualLine> lines, double pageWidthPt, double bodySize, bool mergeParagraphs,
        List<(double Y, DocBlock Block)> output)
    {
        // currentLineCtx is the last line added to the open paragraph, and the merge checks
        // compare against it. currentParaY holds the first line's Y and becomes the paragraph's
        // sort key.
        ParagraphBlock? currentPara = null;
        VisualLine? currentLineCtx = null;
        double currentParaY = 0;

        void FlushCurrent()
        {
            if (currentPara != null)
            {
                output.Add((currentParaY, currentPara));
                currentPara = null;
            }
        }

        foreach (var line in lines)
        {
            // isBold is true only when every span on the line is bold.
            bool isBold = line.Spans.All(s => s.IsBold);
            double size = line.AvgFontSize;
            var lineText = MergeLineText(line.Spans);
            var role = ParagraphRole.Normal;

            // Example with body 11: Heading1 needs at least 15.95 or 17.5; Heading2 needs at least
            // 13.2, or 13 and bold; Heading3 needs bold text of at most 42 characters and at least
            // 10.45.
            if (size >= bodySize * 1.45 || size >= 17.5)
                role = ParagraphRole.Heading1;
            else if (size >= bodySize * 1.2 || (size >= 13 && isBold))
                role = ParagraphRole.Heading2;
            else if (isBold && lineText.Length <= 42 && size >= bodySize * 0.95)
                role = ParagraphRole.Heading3;

            var alignment = DetectAlignment(line, pageWidthPt);

            // Only left-aligned Normal lines merge. Example at 11pt: the gap to the previous line
            // must be at most 19.25, the left edges within 18pt, the sizes within 1.2pt, and the
            // previous line must not end in sentence punctuation.
            bool mergeWithPrevious = mergeParagraphs
                && currentPara != null
                && currentLineCtx != null
                && role == ParagraphRole.Normal
                && currentPara.Role == ParagraphRole.Normal
                && alignment == DocAlignment.Left
                && currentPara.Alignment == DocAlignment.Left
                && Math.Abs(size - currentLineCtx.AvgFontSize) <= 1.2
                && (line.Y - currentLineCtx.Y) <= size * 1.75
                && Math.Abs(line.MinX - currentLineCtx.MinX) <= 18
                && !EndsWithHardBreak(MergeLineText(currentLineCtx.Spans));

            if (mergeWithPrevious && currentPara != null)
            {
                AppendSpansToParagraph(currentPara, line.Spans, true);
                currentLineCtx = line;
                continue;
            }

            FlushCurrent();
            currentPara = BuildParagraphFromSpans(line.Spans, alignment, role);
            currentParaY = line.Y;
            currentLineCtx = line;

            // 标题之后不再合并进标题段落
            if (role != ParagraphRole.Normal)
            {
                // Headings are emitted at once and the context is cleared, so the following line
                // starts a new paragraph.
                FlushCurrent();
                currentLineCtx = null;
            }
        }

        FlushCurrent();
    }

    /// <summary>
    /// Only lines narrower than 72% of the page can be centered or right-aligned, and center is
    /// tested first. Example on a 595pt page: width below 428.4. Center needs margins within 22pt
    /// of each other and a left margin above 65. Right needs a right margin of 35..95 and a left
    /// margin above 267.75.
    /// </summary>
    private static DocAlignment DetectAlignment(VisualLine line, double pageWidthPt)
    {
        double leftMargin = line.MinX;
        double rightMargin = pageWidthPt - line.MaxX;
        var width = line.MaxX - line.MinX;

        if (width < pageWidthPt * 0.72)
        {
            if (Math.Abs(leftMargin - rightMargin) <= 22 && leftMargin > 65)
                return DocAlignment.Center;
            if (rightMargin >= 35 && rightMargin <= 95 && leftMargin > pageWidthPt * 0.45)
                return DocAlignment.Right;
        }

        return DocAlignment.Left;
    }

    private static bool EndsWithHardBreak(string s)
    {
        var t = s.TrimEnd();
        // An empty or whitespace-only line counts as a break, so nothing merges after it.
        if (t.Length == 0) return true;
        var last = t[^1];
        return last is '。' or '！' or '？' or '：' or '.' or '!' or '?' or ':';
    }

    private static ParagraphBlock BuildParagraphFromSpans(List<ExtractedTextSpan> spans, DocAlignment alignment,
        ParagraphRole role = ParagraphRole.Normal)
    {
        // Heading1 gets 8pt before and after, Heading2 6pt before and 5pt after, and the other
        // roles 0 before and 5 after. Table builders overwrite the space after with 1.
        var paragraph = new ParagraphBlock
        {
            Role = role,
            Alignment = alignment,
            SpaceBeforePt = role == ParagraphRole.Heading1 ? 8 : role == ParagraphRole.Heading2 ? 6 : 0,
            SpaceAfterPt = role == ParagraphRole.Heading1 ? 8 : 5
        };
        AppendSpansToParagraph(paragraph, spans, false);
        return paragraph;
    }

    private static void AppendSpansToParagraph(ParagraphBlock paragraph, List<ExtractedTextSpan> spans, bool addSpaceIfNeeded)
    {
        if (spans.Count == 0) return;

        // At a line join, a space is inserted only between two ASCII letters or digits, so CJK
        // text continues without a gap.
        if (addSpaceIfNeeded && paragraph.Runs.Count > 0)
        {
            var last = paragraph.Runs[^1].Text;
            var first = spans[0].Text;
            if (last.Length > 0 && first.Length > 0 && IsAsciiWordChar(last[^1]) && IsAsciiWordChar(first[0]))
                paragraph.Runs[^1].Text += " ";
        }

        // 行内处理片段间距（单词间空隙可能被拆成独立片段）
        double prevEnd = spans[0].X;
        for (int i = 0; i < spans.Count; i++)
        {
            var span = spans[i];
            var text = span.Text;

            if (i > 0)
            {
                double gap = span.X - prevEnd;
                // Example at 10pt: the threshold is 1.8. A 3pt gap between two CJK characters adds
                // no space because 3 is not above 5, while the same gap next to an ASCII letter
                // does.
                if (gap > Math.Max(1.8, span.FontSize * 0.18))
                {
                    var lastText = paragraph.Runs.Count > 0 ? paragraph.Runs[^1].Text : string.Empty;
                    if (lastText.Length > 0 && !char.IsWhiteSpace(lastText[^1]) && text.Length > 0 && !char.IsWhiteSpace(text[0]))
                    {
                        if (IsAsciiWordChar(lastText[^1]) || IsAsciiWordChar(text[0]) || gap > span.FontSize * 0.5)
                            text = " " + text;
                    }
                }
            }

            // Tracks the furthest right edge, so an overlapping span does not register a gap.
            prevEnd = Math.Max(prevEnd, span.X + span.Width);

            if (paragraph.Runs.Count > 0)
            {
                var last = paragraph.Runs[^1];
                // Text joins the previous run when bold, italic, color and font name match and the
                // sizes differ by less than 0.6pt. The comparison uses the stored size, which is
                // rounded to 0.1.
                if (last.Bold == span.IsBold && last.Italic == span.IsItalic
                    && Math.Abs(last.FontSizePt - span.FontSize) < 0.6
                    && last.ColorRgb == span.ColorRgb && last.FontName == span.FontName)
                {
                    last.Text += text;
                    continue;
                }
            }

            paragraph.Runs.Add(new TextRun
            {
                Text = text,
                FontName = span.FontName,
                FontSizePt = Math.Round(span.FontSize, 1),
                Bold = span.IsBold,
                Italic = span.IsItalic,
                ColorRgb = span.ColorRgb
            });
        }
    }

    /// <summary>
    /// Produces plain line text for the heading length test and for hard-break detection. A space
    /// is inserted when a gap exceeds 0.2 × font size, and the gap is measured from the previous
    /// span's right edge only.
    /// </summary>
    private static string MergeLineText(List<ExtractedTextSpan> spans)
    {
        var sb = new StringBuilder();
        double prevEnd = spans.Count > 0 ? spans[0].X : 0;
        for (int i = 0; i < spans.Count; i++)
        {
            if (i > 0 && spans[i].X - prevEnd > spans[i].FontSize * 0.2)
                sb.Append(' ');
            sb.Append(spans[i].Text);
            prevEnd = spans[i].X + spans[i].Width;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Matches ASCII letters and digits only.
    /// </summary>
    private static bool IsAsciiWordChar(char c) =>
        (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
}

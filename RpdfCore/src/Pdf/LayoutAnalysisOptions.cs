/*
 * Options with two switches, both on by default: merge paragraphs and recognize tables.
 */
namespace Rpdf.Core.Pdf;

public sealed class LayoutAnalysisOptions
{
    public bool MergeParagraphs { get; set; } = true;
    public bool RecognizeTables { get; set; } = true;
}

namespace Rpdf.Core.Printing;

public enum PrintOrientationMode
{
    Portrait,
    Landscape
}

/// <summary>
/// FitPage scales into the sheet less its margins, ActualSize prints at 100 %, and any other mode
/// scales to the whole sheet.
/// </summary>
public enum PrintScaleMode
{
    Auto,
    FitPage,
    ActualSize
}

public enum PrintParityFilter
{
    All,
    OddOnly,
    EvenOnly
}

public enum PrintDuplexMode
{
    None
}

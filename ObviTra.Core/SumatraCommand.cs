using System.Collections.Generic;

namespace ObviTra.Core;

/// The print engine's command line for one document.
public static class SumatraCommand
{
    /// Each argument is its own item, so the caller can pass names with spaces whole.
    /// PrinterDefault adds no setting, which leaves the printer's own.
    public static List<string> Arguments(string printer, string file, PrintOptions options)
    {
        var settings = new List<string> { $"{options.Copies}x" };
        var sides = options.Sides switch
        {
            Sides.OneSided => "simplex",
            Sides.TwoSidedLongEdge => "duplexlong",
            Sides.TwoSidedShortEdge => "duplexshort",
            _ => null,
        };
        if (sides is not null) settings.Add(sides);
        var color = options.Color switch
        {
            ColorMode.Color => "color",
            ColorMode.BlackAndWhite => "monochrome",
            _ => null,
        };
        if (color is not null) settings.Add(color);
        // Without fit, the image path's rule: large pages shrink, small ones are never enlarged.
        settings.Add(options.FitToPage ? "fit" : "shrink");
        return ["-print-to", printer, "-print-settings", string.Join(",", settings), "-silent", file];
    }
}

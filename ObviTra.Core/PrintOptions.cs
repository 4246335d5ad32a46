using System;

namespace ObviTra.Core;

/// The settings applied to every job of a run.
public sealed record PrintOptions(int Copies, Sides Sides, ColorMode Color, bool FitToPage)
{
    /// A copy the backends can trust: copies within the window's 1–99, and a value outside
    /// its enum (a hand-edited settings file) falls back to the printer's own setting.
    public PrintOptions Normalized() => this with
    {
        Copies = Math.Clamp(Copies, 1, 99),
        Sides = Enum.IsDefined(Sides) ? Sides : Sides.PrinterDefault,
        Color = Enum.IsDefined(Color) ? Color : ColorMode.PrinterDefault,
    };
}

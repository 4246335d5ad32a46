/*
 * Checks the engine command built from options, the copy clamp and enum fallback in Normalized,
 * and a settings round trip through a file. The settings test works in a fresh temp folder that
 * its finally removes.
 */
using System.IO;
using ObviTra.Core;
using Xunit;

namespace ObviTra.Core.Tests;

public sealed class OptionsTests
{
    [Fact]
    public void SumatraCommand_PassesEveryOption()
    {
        // Expected order in the settings string: copies, sides, color, then fit or shrink.
        var options = new PrintOptions(3, Sides.TwoSidedShortEdge, ColorMode.BlackAndWhite, true);

        // The printer "Office 2" and the file "a b.pdf" each stay one item despite their spaces.
        Assert.Equal(["-print-to", "Office 2", "-print-settings", "3x,duplexshort,monochrome,fit", "-silent", "a b.pdf"],
            SumatraCommand.Arguments("Office 2", "a b.pdf", options));
    }

    [Fact]
    public void SumatraCommand_LeavesDefaultsToThePrinterAndShrinks()
    {
        // Default settings give 1 copy and PrinterDefault for sides and color, so only "1x" and
        // "shrink" appear; item 3 is the value after "-print-settings".
        var options = new AppSettings().ToOptions();

        Assert.Equal("1x,shrink", SumatraCommand.Arguments("P", "a.pdf", options)[3]);
    }

    [Fact]
    public void Normalized_ClampsCopiesAndReplacesUnknownValues()
    {
        // 150 clamps to 99 and the undefined 9 and 7 fall back to PrinterDefault; below, 0 rises
        // to 1 while defined values pass through.
        Assert.Equal(new PrintOptions(99, Sides.PrinterDefault, ColorMode.PrinterDefault, true),
            new PrintOptions(150, (Sides)9, (ColorMode)7, true).Normalized());
        Assert.Equal(new PrintOptions(1, Sides.TwoSidedLongEdge, ColorMode.Color, false),
            new PrintOptions(0, Sides.TwoSidedLongEdge, ColorMode.Color, false).Normalized());
    }

    [Fact]
    public void Settings_SaveThenLoadKeepsEveryValue_AndABadFileGivesDefaults()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            // The ObviTra subfolder doesn't exist yet, so Save must create it.
            var path = Path.Combine(folder.FullName, "ObviTra", "settings.json");
            var saved = new AppSettings
            {
                Printer = "Office", Locked = true, Copies = 4, Sides = Sides.OneSided, Color = ColorMode.Color,
                FitToPage = true, AutoPrint = true, SendToMenu = true,
            };
            saved.Save(path);
            var loaded = AppSettings.Load(path);
            // Compared field by field as a tuple because AppSettings is a class, which compares by
            // reference.
            Assert.Equal((saved.Printer, saved.Locked, saved.AutoPrint, saved.SendToMenu, saved.ToOptions()),
                (loaded.Printer, loaded.Locked, loaded.AutoPrint, loaded.SendToMenu, loaded.ToOptions()));

            // Broken JSON throws JsonException and the missing file throws an IOException; Load
            // turns both into defaults.
            File.WriteAllText(path, "{ not json");
            foreach (var bad in new[] { path, Path.Combine(folder.FullName, "missing.json") })
            {
                var defaults = AppSettings.Load(bad);
                Assert.Equal((null, false, false, false, new PrintOptions(1, Sides.PrinterDefault, ColorMode.PrinterDefault, false)),
                    (defaults.Printer, defaults.Locked, defaults.AutoPrint, defaults.SendToMenu, defaults.ToOptions()));
            }
        }
        finally { folder.Delete(recursive: true); }
    }
}

using System;
using System.IO;
using System.Text.Json;

namespace ObviTra.Core;

/// The window's options and printer lock, kept between launches.
public sealed class AppSettings
{
    public string? Printer { get; set; }
    public bool Locked { get; set; }
    public int Copies { get; set; } = 1;
    public Sides Sides { get; set; }
    public ColorMode Color { get; set; }
    public bool FitToPage { get; set; }
    public bool AutoPrint { get; set; }
    public bool SendToMenu { get; set; }

    /// Beside the engine folder, under the user's local application data.
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviTra", "settings.json");

    public PrintOptions ToOptions() => new(Copies, Sides, Color, FitToPage);

    /// A missing or unreadable file gives the defaults, so a bad file never stops the start.
    public static AppSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}

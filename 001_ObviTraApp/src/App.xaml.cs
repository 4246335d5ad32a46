using System.IO;
using System.Windows;

namespace ObviTra.App;

/// <summary>Starts the window and keeps the error log.</summary>
public partial class App : Application
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviTra", "log.txt");

    /// <summary>Log is called from pool threads too, and two appends at once would collide.</summary>
    private static readonly object LogLock = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }

    /// <summary>Appends a timestamped entry to log.txt. Never throws: it is called from catch blocks.</summary>
    public static void Log(Exception ex)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}

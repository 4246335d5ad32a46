using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace ObviTra.App;

/// <summary>Starts the one window, hands it files given from outside, and keeps the error log.</summary>
public partial class App : Application
{
    /// <summary>
    /// Names both the mutex and the pipe, per user, so each signed-in user gets their own window.
    /// </summary>
    private static readonly string InstanceName = "ObviTra-" + Environment.UserName;

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviTra", "log.txt");

    /// <summary>Log is called from pool threads too, and two appends at once would collide.</summary>
    private static readonly object LogLock = new();

    /// <summary>Held for as long as this launch runs; a field, so it isn't collected early.</summary>
    private Mutex? _instance;

    /// <summary>
    /// The Send to shortcut and a drop on the exe's icon start ObviTra with the files as
    /// arguments. The first launch shows the window with them; a later one hands them over.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instance = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            SendToRunningLaunch(e.Args);
            Shutdown();
            return;
        }
        var window = new MainWindow();
        window.Show();
        window.AddPaths(e.Args);
        _ = ListenAsync(window);
    }

    /// <summary>
    /// Takes the files of every later launch. Started on the UI thread, so each await resumes
    /// there and ReceiveFromOtherLaunch runs on it.
    /// </summary>
    private static async Task ListenAsync(MainWindow window)
    {
        try
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                var paths = new List<string>();
                try
                {
                    using var reader = new StreamReader(pipe);
                    while (await reader.ReadLineAsync() is { } line) paths.Add(line);
                }
                // A launch that broke off mid-send loses its files, not the listener.
                catch (IOException ex) { Log(ex); continue; }
                // With no files this only brings the window forward.
                window.ReceiveFromOtherLaunch(paths.ToArray());
            }
        }
        catch (Exception ex) { Log(ex); }
    }

    /// <summary>
    /// Sends full paths, one a line: the running window may have another working folder.
    /// </summary>
    private static void SendToRunningLaunch(string[] paths)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            // The first launch may still be starting its listener.
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            foreach (var path in paths) writer.WriteLine(Path.GetFullPath(path));
        }
        catch (Exception ex) { Log(ex); }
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

/*
 * Creates or deletes a shortcut to the running executable in the user's Send to folder. To enable
 * it, the code builds the shortcut through the WScript.Shell COM object using dynamic calls, then
 * releases the COM objects. File and COM failures are logged rather than thrown.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ObviTra.App;

/// <summary>
/// ObviTra's entry in the Send to menu. The .lnk is written late-bound through WScript.Shell.
/// </summary>
public static class SendTo
{
    private static string LinkPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "ObviTra.lnk");

    /// <summary>Writes the Send to shortcut to this exe, or removes it.</summary>
    public static void Apply(bool enabled)
    {
        try
        {
            // Disabling does nothing when no shortcut exists.
            if (!enabled)
            {
                if (File.Exists(LinkPath))
                {
                    File.Delete(LinkPath);
                }
                return;
            }
            var exe = Environment.ProcessPath;
            // With no known exe path, it returns without writing or logging anything.
            if (exe is null)
            {
                return;
            }
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null)
            {
                return;
            }
            dynamic shell = Activator.CreateInstance(type)!;
            try
            {
                dynamic link = shell.CreateShortcut(LinkPath);
                link.TargetPath = exe;
                link.WorkingDirectory = Path.GetDirectoryName(exe);
                // ",0" picks the first icon stored in the exe.
                link.IconLocation = exe + ",0";
                link.Description = "Print with ObviTra on the locked printer";
                link.Save();
                Marshal.FinalReleaseComObject(link);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            App.Log(ex);
        }
    }
}

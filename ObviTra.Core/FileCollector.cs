using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObviTra.Core;

/// Turns the files and folders a user picked, dropped or sent into the files to list.
public static class FileCollector
{
    /// A file named on its own is kept whatever its kind, so the runner can say why it can't
    /// print it; a folder gives only its printable files, not those of its subfolders, in name
    /// order. A path that no longer exists is skipped.
    public static List<string> Expand(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
                files.Add(Path.GetFullPath(path));
            else if (Directory.Exists(path))
                files.AddRange(Directory.GetFiles(Path.GetFullPath(path))
                    .Where(f => new PrintJob(f).Method != PrintMethod.Unsupported)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        }
        return files;
    }
}

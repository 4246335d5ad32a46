/*
 * Sorts one file into a kind by its extension, once, when the job is made, and derives from that
 * kind both the backend path in Method and the word in KindLabel. Number, Status and Message are
 * the only state that changes later; each setter goes through Set, which stores the value and
 * raises PropertyChanged only when it differs. IsWaiting and IsDone are read from Status and raise
 * no event of their own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace ObviTra.Core;

/// One file in the print list. The list binds Number, Status and Message, so they raise
/// PropertyChanged.
public sealed class PrintJob : INotifyPropertyChanged
{
    /// The extensions of the window's Add files filter; any other file is Other.
    private static readonly Dictionary<string, FileCategory> Categories = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = FileCategory.Pdf,
        [".xps"] = FileCategory.Xps, [".oxps"] = FileCategory.Xps,
        [".epub"] = FileCategory.Ebook,
        [".jpg"] = FileCategory.Image, [".jpeg"] = FileCategory.Image, [".png"] = FileCategory.Image,
        [".gif"] = FileCategory.Image, [".bmp"] = FileCategory.Image, [".tif"] = FileCategory.Image,
        [".tiff"] = FileCategory.Image, [".webp"] = FileCategory.Image,
        [".txt"] = FileCategory.Text, [".csv"] = FileCategory.Text, [".log"] = FileCategory.Text,
        [".doc"] = FileCategory.Word, [".docx"] = FileCategory.Word, [".rtf"] = FileCategory.Word,
        [".odt"] = FileCategory.Word,
        [".xls"] = FileCategory.Excel, [".xlsx"] = FileCategory.Excel, [".ods"] = FileCategory.Excel,
        [".ppt"] = FileCategory.PowerPoint, [".pptx"] = FileCategory.PowerPoint, [".odp"] = FileCategory.PowerPoint,
        [".htm"] = FileCategory.Web, [".html"] = FileCategory.Web,
    };

    /// <summary>
    /// Fixed in the constructor, so Method and KindLabel never change for a job; an extension
    /// missing from the table gives Other, and Method maps that to Unsupported.
    /// </summary>
    private readonly FileCategory category;
    /// <summary>
    /// Backing fields of the three notifying properties; they are written only through Set, so
    /// every real change is announced.
    /// </summary>
    private int number;
    private JobStatus status;
    private string? message;

    /// <summary>
    /// Keeps the path as given, without checking that the file exists or making it full; Name is
    /// its last part.
    /// </summary>
    public PrintJob(string fullPath)
    {
        FullPath = fullPath;
        // GetExtension returns only the last extension, dot included, and the table ignores case:
        // "report.final.PDF" gives ".PDF", which finds Pdf.
        category = Categories.GetValueOrDefault(Path.GetExtension(fullPath), FileCategory.Other);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FullPath { get; }
    public string Name => Path.GetFileName(FullPath);

    /// Which of the backend's paths prints this file.
    public PrintMethod Method => category switch
    {
        FileCategory.Pdf or FileCategory.Xps or FileCategory.Ebook => PrintMethod.Document,
        FileCategory.Image => PrintMethod.Image,
        FileCategory.Text => PrintMethod.Text,
        FileCategory.Word or FileCategory.Excel or FileCategory.PowerPoint or FileCategory.Web => PrintMethod.ShellApp,
        _ => PrintMethod.Unsupported,
    };

    /// The kind as messages name it, as in "Sent to the Word app".
    public string KindLabel => category.ToString();

    public int Number { get => number; set => Set(ref number, value); }
    public JobStatus Status { get => status; set => Set(ref status, value); }
    public string? Message { get => message; set => Set(ref message, value); }
    /// <summary>
    /// A listener watching these must re-read them when it sees a Status change, since no event
    /// carries their names.
    /// </summary>
    public bool IsWaiting => Status == JobStatus.Waiting;
    public bool IsDone => Status is JobStatus.Printed or JobStatus.SentToApp;

    /// <summary>
    /// CallerMemberName fills name with the calling property, so the Status setter raises "Status".
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Setting a value equal to the current one raises nothing: Status = Printing twice in a
        // row gives one event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // Raised after the store, so a handler that reads the property sees the new value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

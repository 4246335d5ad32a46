/*
 * Checks that an extension picks the print method and label, that a Status change raises one
 * event, and how Expand treats a folder, a named file of an unsupported kind, and a path that
 * doesn't exist.
 */
using System.Collections.Generic;
using System.IO;
using ObviTra.Core;
using Xunit;

namespace ObviTra.Core.Tests;

public sealed class PrintJobTests
{
    /// <summary>
    /// "a.PDF" shows that the lookup ignores case; the label is the kind's enum name.
    /// </summary>
    [Theory]
    [InlineData("a.PDF", PrintMethod.Document, "Pdf")]
    [InlineData("a.oxps", PrintMethod.Document, "Xps")]
    [InlineData("a.epub", PrintMethod.Document, "Ebook")]
    [InlineData("a.webp", PrintMethod.Image, "Image")]
    [InlineData("a.log", PrintMethod.Text, "Text")]
    [InlineData("a.odt", PrintMethod.ShellApp, "Word")]
    [InlineData("a.xlsx", PrintMethod.ShellApp, "Excel")]
    [InlineData("a.odp", PrintMethod.ShellApp, "PowerPoint")]
    [InlineData("a.htm", PrintMethod.ShellApp, "Web")]
    [InlineData("a.zip", PrintMethod.Unsupported, "Other")]
    public void Extension_GivesMethodAndLabel(string name, PrintMethod method, string label)
    {
        // The "docs" folder is dropped from Name, which is the last part of the path only.
        var job = new PrintJob(Path.Combine("docs", name));
        Assert.Equal((method, label, name), (job.Method, job.KindLabel, job.Name));
    }

    [Fact]
    public void StatusChange_RaisesPropertyChanged()
    {
        var job = new PrintJob("a.pdf");
        var changed = new List<string?>();
        job.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        job.Status = JobStatus.Printing;

        // Exactly one event, named "Status"; IsWaiting and IsDone raise none.
        Assert.Equal(["Status"], changed);
    }

    [Fact]
    public void Expand_GivesAFoldersPrintableFilesInNameOrderAndKeepsNamedFiles()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            // d.pdf sits in a subfolder, so the folder's listing leaves it out; c.zip is left out
            // of that listing too but kept when named on its own.
            foreach (var name in new[] { "b.pdf", "A.txt", "c.zip", "sub/d.pdf" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder.FullName, name))!);
                File.WriteAllText(Path.Combine(folder.FullName, name), "x");
            }
            var zip = Path.Combine(folder.FullName, "c.zip");

            var files = FileCollector.Expand([folder.FullName, zip, Path.Combine(folder.FullName, "gone.pdf")]);

            // The folder's printable files come first in name order, then the named zip; gone.pdf
            // doesn't exist and is skipped.
            Assert.Equal([Path.Combine(folder.FullName, "A.txt"), Path.Combine(folder.FullName, "b.pdf"), zip], files);
        }
        finally { folder.Delete(recursive: true); }
    }
}

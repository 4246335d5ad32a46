using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObviTra.Core;

namespace ObviTra.App;

/// <summary>
/// Windows implementation of <see cref="IPrintBackend"/>.
///
/// Documents (PDF, XPS, EPUB) go to the bundled SumatraPDF; images to a
/// WPF paginator; plain text to a WPF flow document; Office and web files
/// to the app that owns them. Every job mirrors the window's settings onto
/// the queue's ticket. An owning app doesn't report whether it printed, so
/// *sent* (handed to that app) and *printed* (handed to the queue) are
/// different results – the window shows which.
/// </summary>
public sealed class WindowsPrintBackend : IPrintBackend
{
    /// <summary>
    /// Images go to the printer as WPF documents, which only accept file
    /// types the OS ships a decoder for. When *that* fails – a webp, heic,
    /// avif, qoi, jxl, … – SumatraPDF prints the same image instead, so the
    /// types WPF can't decode still print. WPF's own refusals aren't exposed
    /// as a type, so this message prefix is the only signal we have, and why
    /// a change to these messages breaks printing.
    /// </summary>
    private const string UndecodablePrefix = "Can't read this image";

    /// <summary>
    /// SumatraPDF is allowed this long per document. Generous enough for a
    /// large PDF but short enough that a file it can't handle – a
    /// password-protected or corrupt PDF makes it show a dialog nobody can
    /// see – never holds the job forever.
    /// </summary>
    private static readonly TimeSpan DocumentTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Makes EnsureEngine one caller at a time in this process. The scratch name only differs
    /// between processes, so two jobs here would otherwise write the same temporary file.
    /// </summary>
    private static readonly object EngineLock = new();

    /// <summary>
    /// Text and image jobs run on the STA thread without watching the abort token.
    /// </summary>
    public Task<PrintResult> PrintAsync(PrintJob job, string printer,
        PrintOptions options, CancellationToken abort) => job.Method switch
    {
        PrintMethod.Document => PrintDocumentAsync(job.FullPath, printer, options, abort),
        PrintMethod.Image => PrintImageAsync(job.FullPath, printer, options, abort),
        PrintMethod.Text => OnStaThread(() => PrintText(job.FullPath, printer, options)),
        PrintMethod.ShellApp => PrintWithAppAsync(job, printer, options, abort),
        _ => Task.FromResult(PrintResult.Fail("This kind of file can't be printed")),
    };

    /// <summary>
    /// Prints a document with the bundled SumatraPDF, which is given the
    /// target printer and the window's options on its command line. The
    /// printer is checked first, so a missing one fails plainly instead of
    /// starting the engine.
    /// </summary>
    private static async Task<PrintResult> PrintDocumentAsync(string file, string printer,
        PrintOptions options, CancellationToken abort)
    {
        // Runs the printer lookup off the caller's thread. The token only stops it if the job is
        // already aborted.
        if (!await Task.Run(() => Printers.State(printer).Found, abort))
            return PrintResult.Fail("Printer not found");

        // May wait on EngineLock or write the engine to disk, so it runs on the pool.
        var engine = await Task.Run(EnsureEngine, abort);

        var info = new ProcessStartInfo(engine)
        {
            UseShellExecute = false,
            CreateNoWindow = true,   // no console window inside this process
        };
        // ArgumentList passes each argument on its own, so paths and printer names with spaces
        // arrive whole.
        foreach (var arg in SumatraCommand.Arguments(printer, file, options))
            info.ArgumentList.Add(arg);

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("Couldn't start the print engine");

        // WaitForExit on a timer rather than with no deadline: SumatraPDF
        // can come up showing a dialog nobody can see – a password-protected
        // or damaged PDF – and one such file would otherwise hold the whole
        // run forever.
        using var limited = CancellationTokenSource.CreateLinkedTokenSource(abort);
        limited.CancelAfter(DocumentTimeout);

        try
        {
            await process.WaitForExitAsync(limited.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }

            // The linked token fires both on the timeout and on the caller's abort. A caller's
            // abort goes on as cancellation, and only the timeout becomes a failed result. The
            // process is killed in both cases.
            abort.ThrowIfCancellationRequested();

            return PrintResult.Fail($"Gave up after {DocumentTimeout.TotalMinutes:0} minutes");
        }

        // Exit code 0 counts as printed, and any other code is a failure that shows the code.
        return process.ExitCode == 0
            ? PrintResult.Printed()
            : PrintResult.Fail("The print engine couldn't print this file "
                + $"(code {process.ExitCode}). It may be damaged or "
                + "password-protected, or the printer refused it.");
    }

    /// <summary>
    /// The SumatraPDF.exe embedded in our DLL, unpacked next to our own
    /// settings and used from there – removable, leaves nothing outside
    /// our folder, and one engine updated in one place. Returns its path.
    /// </summary>
    public static string EnsureEngine()
    {
        lock (EngineLock)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObviTra", "engine");
            Directory.CreateDirectory(folder);
            var exe = Path.Combine(folder, "SumatraPDF.exe");

            using var payload = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("SumatraPDF.exe")
                ?? throw new FileNotFoundException(
                    "The print engine is missing from this build of ObviTra");

            // Size is the check: it changes when the embedded engine's bytes
            // change, which is when the copy on disk is out of date.
            if (!File.Exists(exe) || new FileInfo(exe).Length != payload.Length)
            {
                // Through a temporary file (process id in the name, so two
                // processes can't share one) then a move: a reader of the
                // new copy can never see a half-written file.
                var scratch = exe + "." + Environment.ProcessId + ".tmp";
                // The file is closed before the move, because the move can't replace a file that
                // is still open here.
                using (var file = File.Create(scratch))
                    payload.CopyTo(file);
                File.Move(scratch, exe, overwrite: true);
            }

            // Its own startup settings: no update checks, no remembered
            // files, no restored session.
            var settings = Path.Combine(folder, "SumatraPDF-settings.txt");
            // Written only when absent, so an existing settings file is left as it is.
            if (!File.Exists(settings))
            {
                File.WriteAllText(settings,
                    "CheckForUpdates = false\r\n"
                    + "RememberOpenedFiles = false\r\n"
                    + "RestoreSession = false\r\n");
            }
            return exe;
        }
    }

    /// <summary>
    /// Runs WPF work on its own STA thread. WPF printing needs a
    /// single-threaded apartment; the thread pool has none.
    /// </summary>
    private static Task<PrintResult> OnStaThread(Func<PrintResult> work)
    {
        // Continuations run off this short-lived STA thread, so the awaiting code never resumes on
        // a thread that is about to end.
        var done = new TaskCompletionSource<PrintResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // Any exception becomes a failed result carrying its message, so callers of this
            // method only ever get a result.
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetResult(PrintResult.Fail(e.Message)); }
        }) { IsBackground = true, Name = "Raldadex print" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static PrintTicket TicketFor(PrintQueue queue, PrintOptions options,
        PageOrientation? orientation = null)
    {
        // Works on a copy, so the queue's own ticket object isn't changed. With no user ticket,
        // the queue default is the base.
        var ticket = (queue.UserPrintTicket ?? queue.DefaultPrintTicket).Clone();
        ticket.CopyCount = options.Copies;

        // Any other Sides value keeps whatever the queue already had.
        ticket.Duplexing = options.Sides switch
        {
            Sides.OneSided => Duplexing.OneSided,
            Sides.TwoSidedLongEdge => Duplexing.TwoSidedLongEdge,
            Sides.TwoSidedShortEdge => Duplexing.TwoSidedShortEdge,
            _ => ticket.Duplexing,
        };

        ticket.OutputColor = options.Color switch
        {
            ColorMode.BlackAndWhite => OutputColor.Monochrome,
            ColorMode.Color => OutputColor.Color,
            _ => ticket.OutputColor,
        };

        if (orientation.HasValue) ticket.PageOrientation = orientation.Value;
        return ticket;
    }

    /// <summary>Paper size from the ticket, as width/height in portrait layout.</summary>
    private static (double Width, double Height) PaperSize(PrintTicket ticket)
    {
        // No media size in the ticket means we can't tell what paper is
        // loaded, so US Letter stands in.
        const double letterWidth = 816;    // 8.5in at 96 dpi
        const double letterHeight = 1056;  // 11in at 96 dpi
        // Each dimension falls back on its own, whether the whole size or only one side is
        // missing.
        var width = ticket.PageMediaSize?.Width ?? letterWidth;
        var height = ticket.PageMediaSize?.Height ?? letterHeight;
        // Always returns portrait: a ticket reporting 1056 wide by 816 high still yields (816,
        // 1056).
        return (Math.Min(width, height), Math.Max(width, height));
    }

    // - Images -

    private static async Task<PrintResult> PrintImageAsync(string file, string printer,
        PrintOptions options, CancellationToken abort)
    {
        var result = await OnStaThread(() => PrintImage(file, printer, options));

        // The one retry worth making: WPF refused this image's format, but
        // SumatraPDF reads far more of them, so it prints the image instead.
        if (result.Status == JobStatus.Failed
            && (result.Message?.StartsWith(UndecodablePrefix, StringComparison.Ordinal) ?? false))
        {
            return await PrintDocumentAsync(file, printer, options, abort);
        }
        return result;
    }

    private static PrintResult PrintImage(string file, string printer, PrintOptions options)
    {
        BitmapFrame[] frames;
        try
        {
            using var stream = File.OpenRead(file);
            // OnLoad decodes every frame now, so the frames stay usable after the stream is closed
            // at the end of this block.
            frames = BitmapDecoder
                .Create(stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad)
                .Frames.ToArray();
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException
            or InvalidOperationException or ArgumentException)
        {
            // This text must start with UndecodablePrefix, or PrintImageAsync won't hand the image
            // on to SumatraPDF.
            return PrintResult.Fail("Can't read this image: " + e.Message);
        }
        // Also starts with the prefix, so an image with no frames is retried with SumatraPDF as
        // well.
        if (frames.Length == 0)
            return PrintResult.Fail("Can't read this image: it has no pages");

        using var server = new LocalPrintServer();
        using var queue = Printers.Open(server, printer);
        if (queue is null) return PrintResult.Fail("Printer not found");

        // Portrait image → portrait sheet, landscape → landscape: otherwise
        // every landscape photo would come out shrunk and sideways.
        var first = frames[0];
        // Only the first frame decides orientation, and every page shares that size. A square
        // image counts as portrait.
        var landscape = first.PixelWidth > first.PixelHeight;
        var ticket = TicketFor(queue, options,
            landscape ? PageOrientation.Landscape : PageOrientation.Portrait);
        var (shortSide, longSide) = PaperSize(ticket);
        // A landscape sheet swaps the sides: its width is the paper's long side.
        var (pageWidth, pageHeight) = landscape ? (longSide, shortSide) : (shortSide, longSide);
        const double margin = 24;   // a quarter inch

        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

        foreach (var frame in frames)
        {
            // Logical size of the image (device pixels at their recorded dpi)
            // so a poster-sized scan fits whatever paper is loaded rather than
            // rendering at its pixel size and spilling off the page.
            var dpiX = frame.DpiX > 1 ? frame.DpiX : 96;
            var dpiY = frame.DpiY > 1 ? frame.DpiY : 96;
            double imgWidth = frame.PixelWidth * 96.0 / dpiX;
            double imgHeight = frame.PixelHeight * 96.0 / dpiY;

            // On Letter portrait the room is 768 by 1008. A 960 by 1440 image gets min(0.8, 0.7) =
            // 0.7.
            var scale = Math.Min(
                (pageWidth - 2 * margin) / imgWidth,
                (pageHeight - 2 * margin) / imgHeight);
            // Without fit-to-page, large images are still shrunk to fit, but small ones are never
            // enlarged.
            if (!options.FitToPage) scale = Math.Min(1, scale);

            var image = new Image
            {
                Source = frame,
                Width = imgWidth * scale,
                Height = imgHeight * scale,
                Stretch = Stretch.Fill,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

            var page = new FixedPage
            {
                Width = pageWidth,
                Height = pageHeight,
                Background = Brushes.White,
            };
            // Centred on the page, so the margin is at least 24 on every side.
            FixedPage.SetLeft(image, (pageWidth - image.Width) / 2);
            FixedPage.SetTop(image, (pageHeight - image.Height) / 2);
            page.Children.Add(image);

            // Measure/Arrange before adding to the document, so XPS
            // serialisation happens synchronously inside Write.
            page.Measure(new Size(pageWidth, pageHeight));
            page.Arrange(new Rect(0, 0, pageWidth, pageHeight));
            page.UpdateLayout();

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }

        queue.CurrentJobSettings.Description = Path.GetFileName(file);
        // Write returns once the job has been handed to the queue, with the ticket's copies, sides
        // and colour on it.
        PrintQueue.CreateXpsDocumentWriter(queue).Write(document, ticket);
        // A page count is reported only for multi-frame images.
        return PrintResult.Printed(frames.Length > 1 ? $"{frames.Length} pages" : null);
    }

    // - Plain text -

    private static PrintResult PrintText(string file, string printer, PrintOptions options)
    {
        using var server = new LocalPrintServer();
        using var queue = Printers.Open(server, printer);
        if (queue is null) return PrintResult.Fail("Printer not found");

        var ticket = TicketFor(queue, options);
        var (width, height) = PaperSize(ticket);
        // With no byte-order mark the file is read as UTF-8.
        var text = File.ReadAllText(file);

        var paragraph = new Paragraph { Margin = new Thickness(0) };
        // Turns CRLF into one break before lone CRs are turned into breaks. In the other order
        // "a\r\nb" would become "a\n\nb", with a blank line that isn't there.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // A break goes between lines, so a trailing newline ends the text with an empty run.
            if (i > 0) paragraph.Inlines.Add(new LineBreak());
            // Tabs become four spaces, not tab stops.
            paragraph.Inlines.Add(new Run(lines[i].Replace("\t", "    ")));
        }

        var document = new FlowDocument(paragraph)
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10,
            PageWidth = width,
            PageHeight = height,
            PagePadding = new Thickness(56),
            ColumnWidth = double.PositiveInfinity,   // one column per page
        };

        queue.CurrentJobSettings.Description = Path.GetFileName(file);
        PrintQueue.CreateXpsDocumentWriter(queue).Write(
            ((IDocumentPaginatorSource)document).DocumentPaginator, ticket);
        return PrintResult.Printed();
    }

    // - Files with an owning app -

    /// <summary>
    /// Files printed by the app that owns their type, through its "printto"
    /// verb. The window's options other than copies can't be passed on; the
    /// app's own settings apply.
    /// </summary>
    private static async Task<PrintResult> PrintWithAppAsync(PrintJob job, string printer,
        PrintOptions options, CancellationToken abort)
    {
        // The printer name is handed to the app's command line in quotes,
        // so a name that could end the quoting is refused.
        if (printer is not null && printer.Contains('"'))
            return PrintResult.Fail("Printer not found");

        // "printto" is per-file-type, so an app can be set up for one
        // format only; fail plainly instead of leaving a stray process.
        var start = new ProcessStartInfo(job.FullPath)
        {
            UseShellExecute = true,
            Verb = "printto",
            Arguments = $"\"{printer}\"",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        // No app registered for printto: fail plainly with advice.
        // (Case-insensitive: the verb can be registered as "PrintTo".)
        if (!start.Verbs.Contains("printto", StringComparer.OrdinalIgnoreCase))
        {
            var ext = Path.GetExtension(job.FullPath);
            return PrintResult.Fail(
                $"No app on this PC can print {ext} files to a chosen printer. "
                + $"Install the app for {ext} files (for example Microsoft Office), "
                + "or save the file as PDF.");
        }

        // One launch per copy, each waited for (up to three minutes) before
        // the next, so only one app window is busy at a time.
        for (var copy = 0; copy < options.Copies; copy++)
        {
            // Checked before each launch, so an abort never starts another copy.
            abort.ThrowIfCancellationRequested();
            using var process = Process.Start(start);
            // With shell execute the file may be handed to an app that is already running, and no
            // process comes back. There is nothing to wait on, and the loop moves on to the next
            // copy.
            if (process is null) continue;

            using var limited = CancellationTokenSource.CreateLinkedTokenSource(abort);
            limited.CancelAfter(TimeSpan.FromMinutes(3));
            try { await process.WaitForExitAsync(limited.Token); }
            catch (OperationCanceledException) { abort.ThrowIfCancellationRequested(); }
        }

        // "Sent", never "printed": the app doesn't report whether it
        // printed, only that it was launched.
        return PrintResult.Sent(
            (options.Copies > 1 ? $"{options.Copies} copies sent to" : "Sent to")
            + $" the {job.KindLabel} app. Copy, 2-sided and colour settings "
            + "come from that app.");
    }
}

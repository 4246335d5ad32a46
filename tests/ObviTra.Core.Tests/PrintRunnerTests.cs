/*
 * Drives PrintRunner with a backend that records what it receives, checking the status and message
 * each job ends with, the summary counts, what the stop and abort tokens do, and that a second run
 * at once or a blank printer is refused. xUnit makes a new instance for each test, so each test
 * gets its own temp folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObviTra.Core;
using Xunit;

namespace ObviTra.Core.Tests;

/// Runs PrintRunner the way MainWindow does: nextJob takes the first waiting job of the list.
public sealed class PrintRunnerTests : IDisposable
{
    /// The only double: records each job it is given and answers with the test's own function.
    private sealed class RecordingBackend(Func<PrintJob, CancellationToken, Task<PrintResult>> answer) : IPrintBackend
    {
        /// <summary>
        /// In call order, so a job missing here never reached the backend.
        /// </summary>
        public List<string> Names { get; } = [];
        /// <summary>
        /// Holds the options as the runner passed them, after its own changes, not as the test gave
        /// them.
        /// </summary>
        public List<PrintOptions> Options { get; } = [];

        /// <summary>
        /// The answer may throw here rather than return a faulted task, as e.png does, so the
        /// runner must handle both.
        /// </summary>
        public Task<PrintResult> PrintAsync(PrintJob job, string printer, PrintOptions options, CancellationToken abort)
        {
            Names.Add(job.Name);
            Options.Add(options);
            return answer(job, abort);
        }
    }

    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();

    public void Dispose() => folder.Delete(recursive: true);

    private List<PrintJob> Jobs(params string[] names) => names.Select(name =>
    {
        var path = Path.Combine(folder.FullName, name);
        // A name starting "missing" makes a job whose file isn't on disk.
        if (!name.StartsWith("missing")) File.WriteAllText(path, "x");
        return new PrintJob(path);
    }).ToList();

    /// <summary>
    /// Gives 0 copies so the tests can see the runner correct them; nextJob picks the first Waiting
    /// job, so the runner must move each job off Waiting for the run to go on.
    /// </summary>
    private static Task<RunSummary> Run(PrintRunner runner, List<PrintJob> jobs, string printer = "Office",
        CancellationToken stop = default, CancellationToken abort = default) =>
        runner.RunAsync(nextJob: () => jobs.FirstOrDefault(j => j.IsWaiting), printer: printer,
            options: () => new PrintOptions(0, Sides.OneSided, ColorMode.Color, true),
            stopAfterCurrent: stop, abort: abort);

    [Fact]
    public async Task Run_PrintsWaitingJobsInOrderAndFailsWhatCantPrint()
    {
        // d.zip and missing.pdf never reach the backend: the runner fails them itself with its own
        // messages.
        var jobs = Jobs("a.pdf", "b.docx", "c.txt", "d.zip", "missing.pdf", "e.png", "f.png", "g.png");
        // Covers each kind of answer: printed, sent, failed, a thrown exception, and results still
        // Waiting or Printing.
        var backend = new RecordingBackend((job, _) => job.Name switch
        {
            "a.pdf" => Task.FromResult(PrintResult.Printed()),
            "b.docx" => Task.FromResult(PrintResult.Sent("Sent to the Word app")),
            "c.txt" => Task.FromResult(PrintResult.Fail("Paper jam")),
            "e.png" => throw new IOException("Disk gone"),
            "f.png" => Task.FromResult(new PrintResult(JobStatus.Waiting, null)),
            _ => Task.FromResult(new PrintResult(JobStatus.Printing, "Half done")),
        });

        var summary = await Run(new PrintRunner(backend), jobs);

        Assert.Equal(["a.pdf", "b.docx", "c.txt", "e.png", "f.png", "g.png"], backend.Names);
        // The 0 copies the test gave arrive as 1.
        Assert.Equal(new PrintOptions(1, Sides.OneSided, ColorMode.Color, true), backend.Options[0]);
        // A thrown exception's message becomes the job's message; a Waiting result becomes Failed
        // with "Unknown result"; a Printing result becomes Failed and keeps "Half done".
        Assert.Equal(
            [
                (JobStatus.Printed, null), (JobStatus.SentToApp, "Sent to the Word app"), (JobStatus.Failed, "Paper jam"),
                (JobStatus.Failed, "This kind of file can't be printed"),
                (JobStatus.Failed, "File not found - it was moved or deleted"),
                (JobStatus.Failed, "Disk gone"), (JobStatus.Failed, "Unknown result"), (JobStatus.Failed, "Half done"),
            ],
            jobs.Select(j => (j.Status, j.Message)));
        // 6 failed: c.txt, d.zip, missing.pdf, e.png, f.png and g.png.
        Assert.Equal(new RunSummary(1, 1, 6, false), summary);
    }

    [Fact]
    public async Task Stop_EndsTheRunBeforeTheNextJob()
    {
        var jobs = Jobs("a.pdf", "b.pdf");
        using var stop = new CancellationTokenSource();
        var backend = new RecordingBackend((_, _) =>
        {
            // Stop is asked for during the first job, which still finishes and counts as Printed.
            stop.Cancel();
            return Task.FromResult(PrintResult.Printed());
        });

        var summary = await Run(new PrintRunner(backend), jobs, stop: stop.Token);

        Assert.Equal(["a.pdf"], backend.Names);
        Assert.Equal(JobStatus.Waiting, jobs[1].Status);
        // Stopped is true and b.pdf is never started, so it stays Waiting.
        Assert.Equal(new RunSummary(1, 0, 0, true), summary);
    }

    [Fact]
    public async Task Abort_PutsTheCurrentJobBackAsWaiting()
    {
        var jobs = Jobs("a.pdf", "b.pdf");
        using var abort = new CancellationTokenSource();
        var backend = new RecordingBackend((_, token) =>
        {
            // Abort is cancelled before the token is checked, so the next line throws
            // OperationCanceledException while the job runs.
            abort.Cancel();
            token.ThrowIfCancellationRequested();
            return Task.FromResult(PrintResult.Printed());
        });

        var summary = await Run(new PrintRunner(backend), jobs, abort: abort.Token);

        Assert.Equal((JobStatus.Waiting, "Stopped"), (jobs[0].Status, jobs[0].Message));
        // The aborted job isn't counted, so all counts are 0 while Stopped is true.
        Assert.Equal(new RunSummary(0, 0, 0, true), summary);
    }

    [Fact]
    public async Task Run_RefusesASecondRunAndABlankPrinter()
    {
        // Keeps the first run inside the backend until SetResult releases it.
        var release = new TaskCompletionSource<PrintResult>();
        var runner = new PrintRunner(new RecordingBackend((_, _) => release.Task));
        // Not awaited yet, so the runner is still busy when the second run starts.
        var first = Run(runner, Jobs("a.pdf"));

        // A second run on the same runner while one is going throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(runner, Jobs("b.pdf")));
        release.SetResult(PrintResult.Printed());
        await first;
        Assert.False(runner.IsRunning);
        // Checked after the first run ends, so the refusal comes from the whitespace printer, not
        // from a run still going.
        await Assert.ThrowsAsync<ArgumentException>(() => Run(runner, Jobs("c.pdf"), printer: " "));
    }
}

/*
 * Runs a print queue one job at a time, pulling each job from a caller-supplied callback until it
 * returns null or a stop is requested. Each job is marked Printing and announced through
 * JobStarting. It is then failed early if its method is Unsupported or its file is missing, or
 * else handed to the backend. The result sets the job's final status and message, updates the
 * counts and is announced through JobFinished. IsRunning blocks overlapping runs and is reset in a
 * finally block, even when a callback or handler throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObviTra.Core;

/// Sends PrintJobs one at a time, in order, and updates each PrintJob's Status.
public sealed class PrintRunner
{
    private IPrintBackend backend;
    public PrintRunner(IPrintBackend backend) => this.backend = backend;
    /// <summary>
    /// A second RunAsync call while this is true throws instead of running alongside the first.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Both events are invoked inline, so handlers run before the loop goes on.
    /// </summary>
    public event Action<PrintJob>? JobStarting;
    public event Action<PrintJob>? JobFinished;
    /// Print jobs in order until nextJob returns null, stopAfterCurrent is
    /// cancelled, or abort is cancelled.
    public async Task<RunSummary> RunAsync(Func<PrintJob?> nextJob, string printer, Func<PrintOptions> options, 
        CancellationToken stopAfterCurrent, CancellationToken abort = default)
    {
        if (IsRunning) throw new InvalidOperationException("Already printing");
        if (string.IsNullOrWhiteSpace(printer)) throw new ArgumentException("Choose a printer first", nameof(printer));
        IsRunning = true;
        int printed = 0, sent = 0, failed = 0;
        try
        {
            while (true)
            {
                // Checked only before pulling a job, so stopAfterCurrent lets the current job
                // finish but takes no new one.
                if (stopAfterCurrent.IsCancellationRequested || abort.IsCancellationRequested) break;
                PrintJob? job = nextJob();
                if (job is null) break;
                // Throwing here leaves the returned job untouched.
                if (job.Status != JobStatus.Waiting) throw new InvalidOperationException("nextJob must return a waiting job");
                job.Status = JobStatus.Printing;
                // Clears a message left from an earlier run before JobStarting fires.
                job.Message = null;
                JobStarting?.Invoke(job);
                PrintResult result;
                if (job.Method == PrintMethod.Unsupported)
                    result = PrintResult.Fail("This kind of file can't be printed");
                else if (!File.Exists(job.FullPath))
                    result = PrintResult.Fail("File not found - it was moved or deleted");
                else
                {
                    try
                    {
                        // Options are read again for each job, so changes made between jobs take
                        // effect.
                        result = await backend.PrintAsync(job, printer, options().Normalized(), abort);
                    }
                    catch (OperationCanceledException) when (abort.IsCancellationRequested)
                    {
                        // abort means stop now: put the job that was not sent back in the queue.
                        job.Status = JobStatus.Waiting;
                        job.Message = "Stopped";
                        // Breaking here skips the counters and JobFinished, so the stopped job is
                        // neither counted nor reported as finished.
                        break;
                    }
                    catch (Exception e)
                    {
                        // Other exceptions, including cancellation when abort is not set, become
                        // failures carrying the exception's message.
                        result = PrintResult.Fail(e.Message);
                    }
                }
                // A backend that reports a non-final status is treated as failed, keeping its
                // message or falling back to a generic one.
                if (result.Status is JobStatus.Waiting or JobStatus.Printing)
                    result = PrintResult.Fail(result.Message ?? "Unknown result");
                job.Status = result.Status;
                job.Message = result.Message;
                switch (result.Status)
                {
                    case JobStatus.Printed: printed++; break;
                    case JobStatus.SentToApp: sent++; break;
                    // Counts Failed and any other status not matched above.
                    default: failed++; break;
                }
                JobFinished?.Invoke(job);
            }
            // For example, with one job printed, one failed and then null, the summary is (1, 0,
            // 1, false).
            return new RunSummary(printed, sent, failed, stopAfterCurrent.IsCancellationRequested || abort.IsCancellationRequested);
        }
        finally { IsRunning = false; }
    }
}

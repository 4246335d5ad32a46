using System.Printing;

namespace ObviTra.App;

/// <summary>The printers the window can print on.</summary>
public static class Printers
{
    /// <summary>Local queues and connections to network printers.</summary>
    private static readonly EnumeratedPrintQueueTypes[] Kinds =
        [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections];

    public static List<string> List()
    {
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues(Kinds);
        // Sorted ignoring case, the same comparison Open uses to match a name.
        // Each queue holds a native printer handle, so it is disposed once its name is read.
        return queues.Select(q => { using (q) { return q.FullName; } }).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The printer Windows uses as its default, or null.</summary>
    public static string? Default()
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.DefaultPrintQueue;
            return queue?.FullName;
        }
        catch (PrintQueueException)
        {
            return null; // no default printer at all, which is a normal state
        }
    }

    /// <summary>The queue with the given name, or null. Every other queue of the
    /// enumeration is disposed.</summary>
    public static PrintQueue? Open(LocalPrintServer server, string name)
    {
        using var queues = server.GetPrintQueues(Kinds);
        PrintQueue? found = null;
        foreach (var q in queues)
        {
            // Only the first name match is kept and returned; the caller owns it and must dispose
            // it. Later duplicates are disposed with the rest.
            if (found is null && string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase))
            {
                found = q;
            }
            else
            {
                q.Dispose();
            }
        }
        return found;
    }

    /// <summary>What the queue's status flags say, from the first one that matters.</summary>
    public static PrinterState State(string name)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = Open(server, name);
            if (queue is null)
            {
                return new PrinterState(false, false, "Not found - reconnect it or unlock and pick another");
            }
            // PrintQueue caches its status, so refresh it before reading the flags.
            queue.Refresh();
            // The first flag that is set wins, so a queue that is offline and jammed reads only
            // "Offline". Reordering these lines changes which problem is shown.
            var bad = queue.IsOffline ? "Offline"
                : queue.IsPaused ? "Paused"
                : queue.IsPaperJammed ? "Paper jam"
                : queue.IsOutOfPaper ? "Out of paper"
                : queue.IsDoorOpened ? "Door open"
                : queue.IsOutOfMemory ? "Out of memory"
                : queue.IsInError ? "Error"
                : queue.IsNotAvailable ? "Not available"
                : queue.NeedUserIntervention ? "Needs attention"
                : null;
            if (bad is not null)
            {
                return new PrinterState(true, false, bad);
            }
            // Low toner still counts as ready and is only added to the text.
            var ok = "Ready" + (queue.IsTonerLow ? " · toner low" : "");
            var jobs = queue.NumberOfJobs;
            if (jobs > 0)
            {
                // For example, 1 job gives "1 job in its queue" and 3 jobs give "3 jobs in its
                // queue".
                ok += $" · {jobs} job{(jobs == 1 ? "" : "s")} in its queue";
            }
            return new PrinterState(true, true, ok);
        }
        catch (Exception ex) when (ex is PrintQueueException or PrintSystemException or InvalidOperationException)
        {
            // Any of these failures, even during the name lookup, reports the printer as not
            // ready.
            return new PrinterState(true, false, "Can't reach printer");
        }
    }
}

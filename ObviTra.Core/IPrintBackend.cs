using System.Threading;
using System.Threading.Tasks;

namespace ObviTra.Core;

/// Sends one already-checked job once. Return the result, or throw;
/// PrintRunner also checks cancellation before it calls this.
public interface IPrintBackend
{
    /// Throw OperationCanceledException if `abort` is cancelled before anything was sent.
    Task<PrintResult> PrintAsync(PrintJob job, string printer, PrintOptions options, CancellationToken abort);
}

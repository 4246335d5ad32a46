namespace ObviTra.Core;

/// What one job came to, and the message its row shows on hover.
public sealed record PrintResult(JobStatus Status, string? Message)
{
    public static PrintResult Printed(string? message = null) => new(JobStatus.Printed, message);
    /// Handed to another app, which doesn't say whether paper came out.
    public static PrintResult Sent(string message) => new(JobStatus.SentToApp, message);
    public static PrintResult Fail(string message) => new(JobStatus.Failed, message);
}

namespace ObviTra.Core;

/// What one PrintRunner run did; Stopped when Stop or abort ended it.
public sealed record RunSummary(int Printed, int Sent, int Failed, bool Stopped)
{
    /// Jobs that finished; an aborted job went back to Waiting and isn't counted.
    public int Total => Printed + Sent + Failed;
}

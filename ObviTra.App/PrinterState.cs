namespace ObviTra.App;

/// <summary>What the window says when a printer's status is asked for.</summary>
public sealed record PrinterState(bool Found, bool Ready, string Text);

namespace ObviTra.App;

/// <summary>One entry of an options box: the text shown and the value saved.</summary>
public sealed record Choice<T>(string Label, T Value);

namespace DorreRel.Core.Abstractions;

/// <summary>verbose trace sink; platform impls stamp <c>yyyy-MM-dd HH:mm:ss, </c></summary>
public interface IFl5Logger
{
    void Log(string message);
}

/// <summary>inert default so clients are logger-safe before the composition root wires a platform logger</summary>
public sealed class NullFl5Logger : IFl5Logger
{
    public static readonly NullFl5Logger Instance = new();
    /// <summary>
    /// Private constructor keeps Instance the only NullFl5Logger, so every caller shares one sink.
    /// </summary>
    private NullFl5Logger() { }
    public void Log(string message) { }
}

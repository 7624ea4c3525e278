namespace Ixdalin.Foundation.Core.Logging;

/// <summary>
/// The severity of a log entry, from the least to the most severe; None logs nothing.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    None
}

using System.Globalization;

namespace Ixdalin.Foundation.Core.Logging;

public static class DelegateLoggerFactory
{
    /// <summary>
    /// Creates a <see cref="DelegateLogger"/> that writes one line per entry from the given level
    /// up: the time, the level, the message and the exception, if any.
    /// </summary>
    /// <param name="logLevel">The lowest level that is written.</param>
    /// <param name="writer">The writer that receives the lines.</param>
    /// <param name="syncRoot">The object locked while a line is written, for example the one that guards the writer.</param>
    /// <param name="formatFuncForConsoleDecoration">Shapes each line with its level, for example to color it; null writes the line as it is.</param>
    public static DelegateLogger CreateTextWriterLogger(
        LogLevel logLevel,
        TextWriter writer,
        object syncRoot,
        Func<LogLevel, string, string>? formatFuncForConsoleDecoration)
    {
        Arguments.ThrowIfNull(writer, nameof(writer));
        Arguments.ThrowIfNull(syncRoot, nameof(syncRoot));

        Action<Exception?, string?> WriteLine(LogLevel level) => (exception, message) =>
        {
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            if (exception is not null)
            {
                line += $" ({exception.GetType().FullName}: {exception.Message})";
            }

            if (formatFuncForConsoleDecoration is not null)
            {
                line = formatFuncForConsoleDecoration(level, line);
            }

            lock (syncRoot)
            {
                writer.WriteLine(line);
            }
        };

        return new DelegateLogger(
            logLevel,
            WriteLine(LogLevel.Debug),
            WriteLine(LogLevel.Info),
            WriteLine(LogLevel.Warning),
            WriteLine(LogLevel.Error));
    }
}

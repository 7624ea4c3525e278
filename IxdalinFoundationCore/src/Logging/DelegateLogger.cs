using System;
using Ixdalin.Foundation;

namespace Ixdalin.Foundation.Core.Logging
{
    /// <summary>
    /// A Logger implementation that passes log entries to delegates,
    /// depending on their <see cref="Logging.LogLevel" />.
    /// </summary>
    public readonly record struct DelegateLogger
    {
        /// <summary>
        /// Never null after either constructor runs. A missing or filtered handler is replaced by
        /// NoLogAction, so the Log methods call these fields without a null check.
        /// </summary>
        private readonly Action<Exception?, string?> _logDebugAction;
        private readonly Action<Exception?, string?> _logInfoAction;
        private readonly Action<Exception?, string?> _logWarningAction;
        private readonly Action<Exception?, string?> _logErrorAction;

        /// <summary>
        /// Create an instance of the <see cref="DelegateLogger" />
        /// that does not log anything.
        /// </summary>
        public DelegateLogger()
            : this(null, null, null, null, null)
        {
        }

        /// <summary>
        /// Create an instance of the <see cref="DelegateLogger" />
        /// that delegates log actions, depending of their level,
        /// i.e. how severe the recorded incident is.
        /// </summary>
        /// <param name="logLevel">
        /// The minimally required <see cref="Logging.LogLevel" />.
        /// All log actions, with a strictly lesser
        /// <see cref="Logging.LogLevel" />, are not
        /// passed to the respective log actions.
        /// </param>
        /// <param name="logDebugAction"></param>
        /// <param name="logInfoAction"></param>
        /// <param name="logWarningAction"></param>
        /// <param name="logErrorAction"></param>
        public DelegateLogger(
            LogLevel? logLevel,
            Action<Exception?, string?>? logDebugAction,
            Action<Exception?, string?>? logInfoAction,
            Action<Exception?, string?>? logWarningAction,
            Action<Exception?, string?>? logErrorAction)
        {
            // Defaults come first so that each field is set even when its handler is skipped
            // below.
            _logDebugAction = NoLogAction;
            _logInfoAction = NoLogAction;
            _logWarningAction = NoLogAction;
            _logErrorAction = NoLogAction;

            LogLevel = logLevel ?? LogLevel.None;

            // Filtering happens once, here. A handler is kept only when the minimum level is at or
            // below its own level. For example, a minimum of Warning keeps the warning and error
            // handlers and drops debug and info.
            if (logDebugAction != null && LogLevel <= LogLevel.Debug)
            {
                _logDebugAction = logDebugAction;
            }

            if (logInfoAction != null && LogLevel <= LogLevel.Info)
            {
                _logInfoAction = logInfoAction;
            }

            if (logWarningAction != null && LogLevel <= LogLevel.Warning)
            {
                _logWarningAction = logWarningAction;
            }

            if (logErrorAction != null && LogLevel <= LogLevel.Error)
            {
                _logErrorAction = logErrorAction;
            }
        }

        /// <summary>
        /// Constant for <see cref="DelegateLogger" /> that does not log anything.
        /// </summary>
        public static readonly DelegateLogger None = new DelegateLogger();

        /// <summary>
        /// Gets the <see cref="Logging.LogLevel" /> of the current instance.
        /// </summary>
        public LogLevel LogLevel { get; }

        /// <summary>
        /// Passes the message to the debug log action.
        /// </summary>
        /// <param name="message"></param>
        public void LogDebug(string? message)
        {
            LogDebug(null, message);
        }

        /// <summary>
        /// Passes the exception and message to the debug log action.
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        public void LogDebug(Exception? exception, string? message)
        {
            // Handler exceptions are swallowed so that logging never breaks the caller. Only
            // exceptions for which IsCritical is true propagate. The same rule holds for every
            // level.
            try
            {
                _logDebugAction(exception, message);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
            }
        }

        /// <summary>
        /// Passes the message to the info log action.
        /// </summary>
        /// <param name="message"></param>
        public void LogInfo(string? message)
        {
            LogInfo(null, message);
        }

        /// <summary>
        /// Passes the exception and message to the info log action.
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        public void LogInfo(Exception? exception, string? message)
        {
            try
            {
                _logInfoAction(exception, message);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
            }
        }

        /// <summary>
        /// Passes the exception and its message to the warning log action.
        /// </summary>
        /// <param name="exception"></param>
        public void LogWarning(Exception exception)
        {
            // The exception must not be null. Its Message is read here, outside the try block, so
            // a failure at this point is not swallowed.
            LogWarning(exception, exception.Message);
        }

        /// <summary>
        /// Passes the message to the warning log action.
        /// </summary>
        /// <param name="message"></param>
        public void LogWarning(string? message)
        {
            LogWarning(null, message);
        }

        /// <summary>
        /// Passes the exception and message to the warning log action.
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        public void LogWarning(Exception? exception, string? message)
        {
            try
            {
                _logWarningAction(exception, message);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
            }
        }

        /// <summary>
        /// Passes the exception and its message to the error log action.
        /// </summary>
        /// <param name="exception"></param>
        public void LogError(Exception exception)
        {
            // This has the same precondition as LogWarning(Exception). A null exception throws
            // here rather than inside the guarded call.
            LogError(exception, exception.Message);
        }

        /// <summary>
        /// Passes the message to the error log action.
        /// </summary>
        /// <param name="message"></param>
        public void LogError(string? message)
        {
            LogError(null, message);
        }

        /// <summary>
        /// Passes the exception and message to the error log action.
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        public void LogError(Exception? exception, string? message)
        {
            try
            {
                _logErrorAction(exception, message);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
            }
        }

        /// <summary>
        /// This is the shared do-nothing handler that stands in for every absent or filtered
        /// action.
        /// </summary>
        private static void NoLogAction(Exception? ex, string? message)
        {
        }
    }
}

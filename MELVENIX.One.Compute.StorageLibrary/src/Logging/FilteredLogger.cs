/*
 * Forwards each error, warning and information call, sync or async, to an inner logger only when
 * the global level in LogHelper allows that severity, and passes disposal through to it. The
 * filter reads shared static state at every call, so changing LogHelper.MaxLogLevel at runtime
 * affects every FilteredLogger at once.
 */
namespace MELVENIX.One.Compute.StorageLibrary.Logging
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using MELVENIX.One.Compute.Core.ServiceContracts;

    /// <summary>
    /// A logger link that only passes logs to an inner logger if above or equal to a given log level.
    /// </summary>
    public class FilteredLogger : ILogger, IDisposable
    {
        private readonly ILogger innerLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilteredLogger"/> class.
        /// </summary>
        /// <param name="innerLogger">The inner logger to use.</param>
        public FilteredLogger(ILogger innerLogger)
        {
            // A null inner logger is rejected here, so the forwarding methods need no null checks.
            this.innerLogger = innerLogger ?? throw new ArgumentNullException(nameof(innerLogger), "An inner logger must be given");
        }

        /// <inheritdoc/>
        public void LogError(string source, string message)
        {
            // TraceLevel runs Off=0, Error=1, Warning=2, Info=3, Verbose=4. For example, with
            // MaxLogLevel set to Warning, Error (1 <= 2) passes and Info (3 > 2) is dropped; with
            // Off, every call is dropped.
            if (ShouldLog(TraceLevel.Error))
            {
                this.innerLogger.LogError(source, message);
            }
        }

        /// <inheritdoc/>
        public async Task LogErrorAsync(string source, string message)
        {
            if (ShouldLog(TraceLevel.Error))
            {
                // When the level is filtered out, the task completes without touching the inner
                // logger.
                await this.innerLogger.LogErrorAsync(source, message);
            }
        }

        /// <inheritdoc/>
        public void LogWarning(string source, string message)
        {
            if (ShouldLog(TraceLevel.Warning))
            {
                this.innerLogger.LogWarning(source, message);
            }
        }

        /// <inheritdoc/>
        public async Task LogWarningAsync(string source, string message)
        {
            if (ShouldLog(TraceLevel.Warning))
            {
                await this.innerLogger.LogWarningAsync(source, message);
            }
        }

        /// <inheritdoc/>
        public void LogInformation(string source, string message)
        {
            if (ShouldLog(TraceLevel.Info))
            {
                this.innerLogger.LogInformation(source, message);
            }
        }

        /// <inheritdoc/>
        public async Task LogInformationAsync(string source, string message)
        {
            if (ShouldLog(TraceLevel.Info))
            {
                await this.innerLogger.LogInformationAsync(source, message);
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Disposing the wrapper also disposes the inner logger, so a shared inner FileLogger
            // stops writing to its file.
            if (this.innerLogger is IDisposable disposableLogger)
            {
                disposableLogger.Dispose();
            }
        }

        private static bool ShouldLog(TraceLevel level)
        {
            return LogHelper.ShouldLog(level);
        }
    }
}

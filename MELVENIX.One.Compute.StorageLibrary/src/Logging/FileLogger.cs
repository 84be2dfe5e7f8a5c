namespace MELVENIX.One.Compute.StorageLibrary.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using MELVENIX.One.Compute.Core.ServiceContracts;

    /// <summary>
    /// A simple logger providing logs for (and hence primarily designed for) DockerRunner.
    /// </summary>
    public class FileLogger : ILogger, IDisposable
    {
        private const string DefaultLogFile = "oc_output.txt";

        private StreamWriter logWriter;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogger"/> class.
        /// </summary>
        /// <param name="logFileName">The file name of the log.</param>
        public FileLogger(string logFileName = FileLogger.DefaultLogFile)
        {
            // File.Create truncates, so an older file's content is replaced by the new log.
            var logFile = File.Create(logFileName);
            this.logWriter = new StreamWriter(logFile);
        }

        /// <inheritdoc/>
        public void LogError(string source, string message)
        {
            // Errors go to trace, to standard error and, via Log, to standard output and the file.
            var completedMessage = FileLogger.GetCurrentTime() + "\t" + source + ":\tERROR - " + message;

            Trace.TraceError(completedMessage);
            Console.Error.WriteLine(completedMessage);

            this.Log(completedMessage);
        }

        /// <inheritdoc/>
        public async Task LogErrorAsync(string source, string message)
        {
            var completedMessage = FileLogger.GetCurrentTime() + "\t" + source + ":\tERROR - " + message;

            Trace.TraceError(completedMessage);
            await Console.Error.WriteLineAsync(completedMessage);

            await this.LogAsync(completedMessage);
        }

        /// <inheritdoc/>
        public void LogWarning(string source, string message)
        {
            var completedMessage = FileLogger.GetCurrentTime() + "\t" + source + ":\tWARNING - " + message;

            Trace.TraceWarning(completedMessage);

            this.Log(completedMessage);
        }

        /// <inheritdoc/>
        public async Task LogWarningAsync(string source, string message)
        {
            var completedMessage = FileLogger.GetCurrentTime() + "\t" + source + ":\tWARNING - " + message;

            Trace.TraceWarning(completedMessage);

            await this.LogAsync(completedMessage);
        }

        /// <inheritdoc/>
        public void LogInformation(string source, string message)
        {
            var completedMessage = FileLogger.GetCurrentTime() + "\t" + source + ":\tINFO - " + message;

            Trace.TraceInformation(completedMessage);

            this.Log(completedMessage);
        }

        /// <inheritdoc/>
        public async Task LogInformationAsync(string source, string message)
        {
            var completedMessage = FileLogger.GetCurrentTime() + "\t" + source + ":\tINFO - " + message;

            Trace.TraceInformation(completedMessage);

            await this.LogAsync(completedMessage);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc/>
        protected virtual void Dispose(bool disposing)
        {
            // The writer is disposed and nulled under its own lock, so a concurrent Log either
            // writes first or finds it null.
            if (disposing && this.logWriter != null)
            {
                lock (this.logWriter)
                {
                    this.logWriter.Dispose();
                    this.logWriter = null;
                }
            }
        }

        private static string GetCurrentTime()
        {
            return LogHelper.GetTimestamp();
        }

        private async Task LogAsync(string logMessage)
        {
            // The write is synchronous; the async form only satisfies the interface.
            this.Log(logMessage);

            await Task.CompletedTask;
        }

        private void Log(string logMessage)
        {
            Console.WriteLine(logMessage);

            // After disposal, messages still reach the console but not the file; the writer is
            // read once, so a Dispose on another thread cannot null it between check and lock.
            var writer = this.logWriter;
            if (writer != null)
            {
                lock (writer)
                {
                    this.logWriter?.WriteLine(logMessage);
                    // Flushing after every line keeps the file complete if the process ends
                    // without Dispose.
                    this.logWriter?.Flush();
                }
            }
        }
    }
}

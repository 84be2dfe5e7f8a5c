/*
 * Writes log messages to standard output, prefixed with the level "ERROR", "INFO" or "WARN", and
 * discards the source argument. Each async variant calls its synchronous twin and returns an
 * already completed task.
 */
using MELVENIX.One.Compute.Core.ServiceContracts;
using System;
using System.Threading.Tasks;

namespace MELVENIX.One.Workflow.Deployment
{
    class ConsoleLogger : ILogger
    {
        public void LogError(string source, string message)
        {
            Console.WriteLine($"ERROR: {message}");
        }

        public Task LogErrorAsync(string source, string message)
        {
            LogError(source, message);
            return Task.CompletedTask;
        }

        public void LogInformation(string source, string message)
        {
            Console.WriteLine($"INFO: {message}");
        }

        public Task LogInformationAsync(string source, string message)
        {
            LogInformation(source, message);
            return Task.CompletedTask;
        }

        public void LogWarning(string source, string message)
        {
            Console.WriteLine($"WARN: {message}");
        }

        public Task LogWarningAsync(string source, string message)
        {
            LogWarning(source, message);
            return Task.CompletedTask;
        }
    }
}

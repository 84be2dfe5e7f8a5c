/*
 * Logging contract with error, warning and information levels. Each level has a blocking and an
 * awaitable call, and each call takes a source name and a message.
 */
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.Core.ServiceContracts
{
    public interface ILogger
    {
        void LogError(string source, string message);
        Task LogErrorAsync(string source, string message);
        void LogWarning(string source, string message);
        Task LogWarningAsync(string source, string message);
        void LogInformation(string source, string message);
        Task LogInformationAsync(string source, string message);
    }
}

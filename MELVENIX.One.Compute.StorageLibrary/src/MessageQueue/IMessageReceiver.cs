/*
 * Receives messages by queue name on each call; GetMessageAsync may yield null, and fetched
 * messages are then completed or failed.
 */
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue;

public interface IMessageReceiver
{
    Task<T?> GetMessageAsync<T>(string messageQueue) where T : class;
    Task CompleteMessageAsync<T>(string messageQueue, T message) where T : class;
    Task FailMessageAsync<T>(string messageQueue, T message, string error) where T : class;
}

/*
 * Sends a message of any reference type to a queue named per call.
 */
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue;

public interface IMessageSender
{
    Task SendMessageAsync<T>(string messageQueue, T message) where T : class;
}

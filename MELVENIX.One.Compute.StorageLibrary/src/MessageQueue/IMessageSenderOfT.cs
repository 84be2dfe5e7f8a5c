using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue;

/// <summary>Classes implementing this interface can provide a message sender to other classes.</summary>
/// <typeparam name="T">The type of the messages that can be sent.</typeparam>
public interface IMessageSender<in T> where T : class
{
    /// <summary>
    /// T is contravariant, so a sender of a base type also serves for derived message types.
    /// </summary>
    Task SendMessageAsync(string messageQueue, T message);
}

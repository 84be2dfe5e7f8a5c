using MELVENIX.One.Compute.Core.Messages;

namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue;

/// <summary>Classes implementing this interface can schedule work by sending messages instead of saving directly
/// to the storage scheduler service.</summary>
public interface IScheduleWorkByMessage
{
    /// <summary>
    /// Supplies the sender used for ScheduleWorkMessage instead of writing to the storage scheduler
    /// directly.
    /// </summary>
    void SetMessageSender(IMessageSender<ScheduleWorkMessage> messageSender);
}

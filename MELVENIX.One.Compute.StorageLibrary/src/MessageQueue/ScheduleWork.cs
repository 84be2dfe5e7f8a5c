namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue
{
    using System.Composition;
    using System.Threading.Tasks;
    using MELVENIX.One.Compute.Core.FlowModel;
    using MELVENIX.One.Compute.Core.Messages;
    using MELVENIX.One.Compute.Core.Scheduling;

    /// <summary>
    /// Schedules work by sending scheduling messages to a message queue.
    /// </summary>
    [Export(typeof(IScheduleWork))]
    public class ScheduleWork : IScheduleWork, IScheduleWorkByMessage
    {
        private IMessageSender<ScheduleWorkMessage> messageSender;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduleWork"/> class.
        /// </summary>
        public ScheduleWork()
        {
        }

        /// <inheritdoc/>
        public async Task ScheduleWorkAsync(IWorkUnit schedulingWork, WorkItem work)
        {
            // handing over the necessary data to the new work
            work.JobId = schedulingWork.JobId;
            // The new work inherits the scheduling unit's job and parent, overwriting any values
            // it already had.
            work.ParentId = schedulingWork.ParentId;

            // create the message for scheduling
            var message = new ScheduleWorkMessage() { JobId = schedulingWork.JobId, Work = work };

            // send the message to the message queue
            await this.messageSender.SendMessageAsync("worktoschedule", message);
        }

        public void SetMessageSender(IMessageSender<ScheduleWorkMessage> newMessageSender)
        {
            this.messageSender = newMessageSender;
        }
    }
}

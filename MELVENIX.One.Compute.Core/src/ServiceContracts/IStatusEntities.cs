using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.ServiceContracts
{
    public interface IJobStatusEntity
    {
        /// <summary>
        /// Stores the state as its integer value.
        /// </summary>
        void UpdateState(WorkStatus state);
    }

    public interface IWorkItemStatusEntity
    {
        /// <summary>
        /// Stores the state as its integer value.
        /// </summary>
        void UpdateState(WorkStatus state);
    }

    /// <summary>
    /// Receives a worker's status notifications.
    /// </summary>
    public interface IWorkerExecutionStatusNotificationService
    {
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    using System;
    using MELVENIX.One.Compute.Core.FlowModel;
    using MELVENIX.One.Compute.Core.Scheduling;
    using MELVENIX.One.Compute.Core.ServiceContracts;

    /// <summary>
    /// The data storage entity for the status of a work item.
    /// </summary>
    public class WorkItemStatusEntity : ICloneable, IWorkItemStatusEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemStatusEntity"/> class.
        /// </summary>
        public WorkItemStatusEntity()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemStatusEntity"/> class.
        /// </summary>
        /// <param name="workItemInfo">The work item.</param>
        public WorkItemStatusEntity(WorkItemInfo workItemInfo)
        {
            this.JobId = workItemInfo.JobId;
            this.TaskId = workItemInfo.Id;
            this.State = (int)workItemInfo.Status;
            this.Progress = workItemInfo.Progress;
            this.Message = workItemInfo.Message;
            this.ParentId = workItemInfo.ParentId;
            // Only this constructor sets TaskDuration; the others leave it at zero.
            this.TaskDuration = workItemInfo.WorkDuration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemStatusEntity"/> class.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="taskId">The task id.</param>
        /// <param name="state">The state of the work item.</param>
        /// <param name="progress">The progress of the work item.</param>
        /// <param name="message">The result message of the work item.</param>
        /// <param name="parentId">The parent id of the work item.</param>
        public WorkItemStatusEntity(string jobId, string taskId, int state, double progress, string message, string parentId)
        {
            this.JobId = jobId;
            this.TaskId = taskId;
            this.State = state;
            this.Progress = progress;
            this.Message = message;
            this.ParentId = parentId;
        }

        /// <summary>
        /// Gets or sets the formal job id.
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// Gets or sets the task id.
        /// </summary>
        public string TaskId { get; set; }

        /// <summary>
        /// Gets or sets the parent id.
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// Gets or sets the state of the work item as integer type.
        /// This is generalized to allow WorkItemState, SchedulingState, JobStatus, LogicalOperationType.
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// Gets or sets the progress of the work item.
        /// </summary>
        public double Progress { get; set; }

        /// <summary>
        /// Gets or sets the message of the work item.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the total duration of the task.
        /// </summary>
        public long TaskDuration { get; set; }

        /// <inheritdoc/>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <inheritdoc/>
        public void UpdateState(WorkStatus state)
        {
            // The enum is stored as its integer value, so State can also hold values from other
            // state enums.
            this.State = (int)state;
        }
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    using System;
    using MELVENIX.One.Compute.Core.FlowModel;
    using MELVENIX.One.Compute.Core.Scheduling;
    using MELVENIX.One.Compute.Core.ServiceContracts;

    /// <summary>
    /// The data storage entity for the status of a job.
    /// </summary>
    public class JobStatusEntity : ICloneable, IJobStatusEntity
    {
        private DateTime startTime;
        private DateTime completionTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobStatusEntity"/> class.
        /// </summary>
        public JobStatusEntity()
        {
            this.InitialiseTimeAndMessage();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JobStatusEntity"/> class.
        /// </summary>
        /// <param name="job">The work item.</param>
        public JobStatusEntity(Job job)
        {
            this.UserId = job.UserId;
            this.JobId = job.JobId;
            this.ServiceName = job.ServiceName;
            this.JobName = job.Name;
            this.ClientReference = job.ClientReference;
            this.PoolId = job.PoolId;
            // EnvironmentId comes from the job's indexer under the key "EnvironmentId", not from a
            // typed property.
            this.EnvironmentId = job[nameof(this.EnvironmentId)];

            this.InitialiseTimeAndMessage();
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the formal job id.
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// Gets or sets the progress of the job.
        /// </summary>
        public double Progress { get; set; }

        /// <summary>
        /// Gets or sets the user defined service name.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the pool id.
        /// </summary>
        public string PoolId { get; set; }

        /// <summary>
        /// Gets or sets the environment id.
        /// </summary>
        public string EnvironmentId { get; set; }

        /// <summary>
        /// Gets or sets the user defined client reference.
        /// </summary>
        public string ClientReference { get; set; }

        /// <summary>
        /// Gets or sets the user defined job name.
        /// </summary>
        public string JobName { get; set; }

        /// <summary>
        /// Gets or sets the start time of the job.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                // ToUniversalTime treats an Unspecified or Local value as local time, so a UTC
                // value stored without its kind can be shifted.
                return this.startTime.ToUniversalTime();
            }

            set
            {
                this.startTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the earliest completion time of the work in UTC. Only valid after
        /// the job has completed.
        /// </summary>
        public DateTime CompletionTime
        {
            get
            {
                return this.completionTime.ToUniversalTime();
            }

            set
            {
                this.completionTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the total duration of a job.
        /// </summary>
        public long TotalComputeSeconds { get; set; }

        /// <summary>
        /// Gets or sets the duration in seconds that the user's account has been debited for the job.
        /// </summary>
        public long DebitedComputeSeconds { get; set; }

        /// <summary>
        /// Gets or sets the message of the work item.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the state of the work item as integer type.
        /// This is generalized to allow WorkItemState, SchedulingState, JobStatus, LogicalOperationType.
        /// </summary>
        public int State { get; set; }

        /// <inheritdoc/>
        public void UpdateState(WorkStatus state)
        {
            this.State = (int)state;
        }

        /// <inheritdoc/>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        private void InitialiseTimeAndMessage()
        {
            // Start and completion share one timestamp, so before completion both times are equal.
            this.StartTime = this.CompletionTime = DateTime.UtcNow;
            this.Message = string.Empty;
        }
    }
}

/*
 * Flat status record for a job. It copies a Job's identifying fields, and the status services fill
 * in its message, progress, state and compute times.
 */
using System;
using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// Status of a job as the status services report it.
    /// </summary>
    public class JobInfo
    {
        public JobInfo()
        {
        }

        /// <summary>
        /// Copies identifiers only. EnvironmentId is read through the job's string indexer rather
        /// than a typed property. Status, Progress and the times keep their defaults: None, 0 and
        /// DateTime.MinValue.
        /// </summary>
        public JobInfo(Job job)
        {
            JobId = job.JobId;
            UserId = job.UserId;
            PoolId = job.PoolId;
            EnvironmentId = job["EnvironmentId"];
            ServiceName = job.ServiceName;
            JobName = job.Name;
            ClientReference = job.ClientReference;
        }

        public string JobId { get; set; }
        public string UserId { get; set; }
        public string PoolId { get; set; }
        public string EnvironmentId { get; set; }
        public string ServiceName { get; set; }
        public string JobName { get; set; }
        public string ClientReference { get; set; }
        public string Message { get; set; }
        public double Progress { get; set; }
        public WorkStatus Status { get; set; }
        public long TotalComputeSeconds { get; set; }
        public long DebitedComputeSeconds { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletionTime { get; set; }
    }
}

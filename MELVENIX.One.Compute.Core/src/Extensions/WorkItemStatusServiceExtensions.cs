/*
 * Wraps the status services so callers can pass plain values or a Job. The job overloads first
 * read the stored JobInfo, then change the message, progress or status. Each one stamps
 * CompletionTime with the UTC time once the status is terminal, and publishes only when the
 * service also implements IJobStatusPublisher. Otherwise the fetched object is changed but nothing
 * is published.
 */
using System;
using System.Linq;

using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.JobStatus;
using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.Extensions
{
    public static class WorkItemStatusServiceExtensions
    {
        public static void UpdateWorkItemStatus(this IWorkItemStatusService statusService, string jobId, string itemId, string parentItemId, WorkStatus state, double progress, string message = null)
        {
            // A fresh WorkItemInfo is built on every call, so any fields not set here keep their
            // default values.
            var workItemInfo = new WorkItemInfo
            {
                Id = itemId,
                JobId = jobId,
                ParentId = parentItemId,
                Message = message,
                Progress = progress,
                Status = state
            };

            statusService.UpdateWorkItemStatus(workItemInfo);
        }

        public static void UpdateJobStatus(this IJobStatusService statusService, Job job, WorkStatus status, double progress, string message = null)
        {
            // When the service has no record for the job, the update starts from a new JobInfo
            // built from the Job.
            var jobInfo = statusService.GetJobStatus(job.JobId) ?? new JobInfo(job);

            jobInfo.Progress = progress ;
            jobInfo.Status = status;
            jobInfo.Message = message;
            // CompletionTime is stamped only when the job has ended.
            if (status.IsTerminal()) jobInfo.CompletionTime = DateTime.UtcNow;

            (statusService as IJobStatusPublisher)?.UpdateJobStatus(jobInfo);
        }

        public static void UpdateJobStatusMessage(this IJobStatusService statusService, Job job, string message)
        {
            var jobInfo = statusService.GetJobStatus(job.JobId) ?? new JobInfo(job);

            jobInfo.Message = message;
            // The stored status decides the stamp here. A message change on a finished job
            // therefore moves CompletionTime to now.
            if (jobInfo.Status.IsTerminal()) jobInfo.CompletionTime = DateTime.UtcNow;

            (statusService as IJobStatusPublisher)?.UpdateJobStatus(jobInfo);
        }

        public static void UpdateJobStatus(this IJobStatusService statusService, string jobId, WorkStatus status, double progress, string message = null)
        {
            // This overload has no Job to build from, so an unknown id throws ArgumentException.
            var jobInfo = statusService.GetJobStatus(jobId) ?? throw new ArgumentException("Invalid Job ID.", nameof(jobId));

            jobInfo.Message = message;
            jobInfo.Progress = progress;
            jobInfo.Status = status;
            if (status.IsTerminal()) jobInfo.CompletionTime = DateTime.UtcNow;

            (statusService as IJobStatusPublisher)?.UpdateJobStatus(jobInfo);
        }

        public static JobInfo GetJobStatus(this IJobStatusService statusService, Job job)
        {
            // Passes the job's UserId along with its id.
            return statusService.GetJobStatus(job.JobId, job.UserId);
        }

        public static long AggregateJobDuration(this IWorkItemStatusService statusService, string jobId)
        {
            // Adds up WorkDuration over every work item of the job. An empty item list gives 0.
            return statusService.GetJobItemInfo(jobId).Sum(wi => wi.WorkDuration);
        }
    }
}

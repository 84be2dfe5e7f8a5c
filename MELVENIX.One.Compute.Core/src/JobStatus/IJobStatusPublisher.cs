/*
 * Adds writes to job status lookup: publishing a JobInfo and handling job creation, deletion and
 * orchestration resume.
 */
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.JobStatus
{
    public interface IJobStatusPublisher: IJobStatusService
    {
        void HandleJobCreatedEvent(Job job);
        void HandleJobDeletedEvent(Job job);
        void UpdateJobStatus(JobInfo jobInfo);
        void HandleResumeJobOrchestrationEvent(Job job);
    }
}

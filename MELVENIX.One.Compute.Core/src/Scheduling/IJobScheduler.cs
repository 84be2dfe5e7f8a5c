/*
 * Submits and cancels jobs, starts and ends monitoring by job id, and adds work to a job.
 * Submission and BeginMonitorJobAsync both return an IJobMonitor.
 */
using System.Threading.Tasks;

using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Scheduling {
    public interface IJobScheduler {
        Task<IJobMonitor> SubmitJobAsync(Job job);
        Task CancelJobAsync(string jobId);
        Task<IJobMonitor> BeginMonitorJobAsync(string jobId);
        Task EndMonitorJobAsync(string jobId);
        Task AddWorkToJobAsync(string jobId, WorkItem work);
    }
}

/*
 * Reads back the status of a job, and of each of its work items, by job id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Scheduling
{
    public interface IJobSchedulingClient
    {
        Task<JobInfo> GetJobStatusAsync(string jobId);
        Task<IEnumerable<WorkItemInfo>> GetWorkItemInfoAsync(string jobId);
    }
}

/*
 * Declares the asynchronous contract for storing job and work item properties: saving and updating
 * them, querying jobs by a table filter string or by user id (either in one call or page by page),
 * reading one job or its work items, and deleting a job's properties.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.JobProperties {
    public interface IJobPropertiesService {
        Task SaveJobPropertiesAsync(Job job);
        Task SaveWorkItemProperties(WorkItem workItem);
        Task UpdateJobPropertiesAsync(JobProperties jobProperties);
        Task<IEnumerable<JobProperties>> GetJobPropertiesUsingTableFilterAsync(string tableFilter);
        /// <summary>
        /// Segmented queries return a continuation token; pass it back to fetch the next page, or
        /// null to start.
        /// </summary>
        Task<(IEnumerable<JobProperties> jobProperties, string continuationToken)> GetJobPropertiesUsingTableFilterInSegmentsAsync(string tableFilter, string continuationToken = null);
        Task<IEnumerable<JobProperties>> GetJobPropertiesForUserAsync(string userId);
        /// <summary>
        /// Paged the same way as the filter query: pass the returned token back to continue.
        /// </summary>
        Task<(IEnumerable<JobProperties> jobProperties, string continuationToken)> GetJobPropertiesForUserInSegmentsAsync(string userId, string continuationToken = null);
        Task<JobProperties> GetJobPropertiesAsync(string jobId);
        Task<IEnumerable<WorkItemProperties>> GetWorkItemProperties(string jobId);
        /// <summary>
        /// Narrows the lookup to one work item within the given job.
        /// </summary>
        Task<WorkItemProperties> GetWorkItemProperties(string jobId, string workItemId);
        Task DeleteJobPropertiesAsync(string jobId);
    }
}

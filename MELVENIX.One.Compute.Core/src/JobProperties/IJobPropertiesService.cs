using System.Collections.Generic;
using System.Threading.Tasks;

using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.JobProperties {
    public interface IJobPropertiesService {
        Task SaveJobPropertiesAsync(Job job);
        Task SaveWorkItemProperties(WorkItem workItem);
        Task UpdateJobPropertiesAsync(Compute.Core.JobProperties.JobProperties jobProperties);
        Task<IEnumerable<Compute.Core.JobProperties.JobProperties>> GetJobPropertiesUsingTableFilterAsync(string tableFilter);
        /// <summary>
        /// Segmented queries return a continuation token; pass it back to fetch the next page, or
        /// null to start.
        /// </summary>
        Task<(IEnumerable<Compute.Core.JobProperties.JobProperties> jobProperties, string continuationToken)> GetJobPropertiesUsingTableFilterInSegmentsAsync(string tableFilter, string continuationToken = null);
        Task<IEnumerable<Compute.Core.JobProperties.JobProperties>> GetJobPropertiesForUserAsync(string userId);
        Task<(IEnumerable<Compute.Core.JobProperties.JobProperties> jobProperties, string continuationToken)> GetJobPropertiesForUserInSegmentsAsync(string userId, string continuationToken = null);
        Task<Compute.Core.JobProperties.JobProperties> GetJobPropertiesAsync(string jobId);
        Task<IEnumerable<WorkItemProperties>> GetWorkItemProperties(string jobId);
        Task<WorkItemProperties> GetWorkItemProperties(string jobId, string workItemId);
        Task DeleteJobPropertiesAsync(string jobId);
    }
}

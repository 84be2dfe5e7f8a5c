/*
 * Records and queries work item status within a job. Updates come singly or in batches. Lookups
 * cover one item, a part's items (by default only those not completed) or all items. New work can
 * also be added to a job.
 */
using System.Collections.Generic;

using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.JobStatus {
    public interface IWorkItemStatusService {
        void UpdateWorkItemStatus(WorkItemInfo workItemInfo);
        void UpdateWorkItemStatus(IEnumerable<WorkItemInfo> workItemInfos);
        WorkItemInfo GetWorkItemInfo(string jobId, string itemId);
        IEnumerable<WorkItemInfo> GetPartItemInfo(string jobId, string itemId, bool notCompletedOnly = true);
        IEnumerable<WorkItemInfo> GetJobItemInfo(string jobId);
        void AddWorkToJob(Job job, WorkItem work);
    }
}

/*
 * Job status queries: one job by id with an optional user id, or all jobs of a user.
 */
using System.Collections.Generic;

using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.JobStatus {
    public interface IJobStatusService {
        JobInfo GetJobStatus(string jobId, string userId = null);
        IEnumerable<JobInfo> GetJobs(string userId);
    }
}

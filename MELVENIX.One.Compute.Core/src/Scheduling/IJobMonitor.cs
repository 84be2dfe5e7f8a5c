/*
 * Raises events when a job's status or progress changes, and likewise for its work items. A caller
 * can also await the job's termination status, with optional cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.Core.Scheduling {
    public interface IJobMonitor {
        event EventHandler<JobEventArgs> JobStatusChanged;
        event EventHandler<JobEventArgs> JobProgressChanged;
        event EventHandler<WorkItemEventArgs> WorkItemStatusChanged;
        event EventHandler<WorkItemEventArgs> WorkItemProgressChanged;
        Task<WorkStatus> AwaitJobTerminationAsync(CancellationToken cancellationToken = default);
    }
}

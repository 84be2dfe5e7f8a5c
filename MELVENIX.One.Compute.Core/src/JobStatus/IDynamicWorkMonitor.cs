/*
 * Collects dynamic work as tasks that yield a WorkStatus, registered by work id. It then waits
 * synchronously for a job's dynamic work and returns a WorkStatus.
 */
using System.Threading.Tasks;

using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.JobStatus
{
    public interface IDynamicWorkMonitor
    {
        void AddWorkTask(string workId, Task<WorkStatus> dynamicWorkTask);
        WorkStatus WaitForDynamicWorkToComplete(Job job, WorkStatus state);
    }
}

using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Scheduling
{
    public interface IScheduleWork
    {
        /// <summary>
        /// Schedules work on behalf of the unit that is running.
        /// </summary>
        Task ScheduleWorkAsync(IWorkUnit schedulingWork, WorkItem work);
    }
}

/*
 * A job monitor that also exposes the monitored Job and a backend id.
 */
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Scheduling {
    public interface IJobSchedulerJobMonitor : IJobMonitor {
        Job MonitoredJob { get; }
        string BackendId { get; }
    }
}

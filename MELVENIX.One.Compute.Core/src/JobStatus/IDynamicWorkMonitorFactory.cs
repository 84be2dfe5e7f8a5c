/*
 * Produces an IDynamicWorkMonitor on each call to Create.
 */
namespace MELVENIX.One.Compute.Core.JobStatus
{
    public interface IDynamicWorkMonitorFactory
    {
        IDynamicWorkMonitor Create();
    }

}

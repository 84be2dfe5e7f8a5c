/*
 * Status row for one work item of a job: its progress, state and duration.
 */
using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// Status of one work item of a job.
    /// </summary>
    public class WorkItemInfo
    {
        public string Id { get; set; }
        public string JobId { get; set; }
        public string ParentId { get; set; }
        public string Message { get; set; }
        public double Progress { get; set; }
        public WorkStatus Status { get; set; }
        public long WorkDuration { get; set; }

        /// <summary>
        /// A shallow copy is enough here, because every member is a string or a value type.
        /// </summary>
        public WorkItemInfo Clone() => (WorkItemInfo)MemberwiseClone();
    }
}

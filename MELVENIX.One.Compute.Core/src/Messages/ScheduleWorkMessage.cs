/*
 * Data-contract message that pairs a job id with a work item and has no behavior.
 */
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Messages
{
    [DataContract]
    public class ScheduleWorkMessage
    {
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public WorkItem Work { get; set; }

    }
}

/*
 * Data-contract message with the same two members as ScheduleWorkMessage, a job id and a work
 * item, declared as a separate type.
 */
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Messages
{
    [DataContract]
    public class WorkerMessage
    {
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public WorkItem Work { get; set; }

    }
}

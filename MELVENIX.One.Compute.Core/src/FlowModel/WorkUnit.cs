/*
 * A work item that a worker runs. It holds serialized input, request text, a task role, the ids of
 * the units it depends on, and where its output files go.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// A unit of work that a worker executes on its input.
    /// </summary>
    [DataContract]
    public class WorkUnit : WorkItem, IWorkUnit
    {
        [DataMember]
        public DataContainer Input { get; set; }

        [DataMember]
        public string Request { get; set; }

        [DataMember]
        public TaskRoles TaskRole { get; set; }

        [DataMember]
        public List<string> Dependencies { get; set; }

        [DataMember]
        public List<FileTransferSpecification> OutputFileSpecifications { get; set; }

        public T GetInput<T>(ISerializationContext serializationContext = null) where T : class
        {
            // Returns null when Input is unset; otherwise DataContainer decodes it as T.
            return Input?.Get<T>(serializationContext);
        }
    }
}

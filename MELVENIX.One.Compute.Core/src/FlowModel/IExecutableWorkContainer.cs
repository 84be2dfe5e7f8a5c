/*
 * Lets a container hand out its runnable work item, optionally using a serialization context.
 */
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel {
    public interface IExecutableWorkContainer {
        WorkItem GetExecutableWork(ISerializationContext serializationContext = null);
    }
}

using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel {
    /// <summary>
    /// A minimal interface describing a unit of work to robot. Its sole purpose is to passively contain data.
    /// </summary>
    public interface IWorkUnit {
        string JobId { get; }
        string ParentId { get; }

        /// <summary>
        /// Payload of the request carried by the work unit.
        /// </summary>
        string Request { get; }
        TaskRoles TaskRole { get; }

        /// <summary>
        /// Arbitrary property to tag a work unit
        /// </summary>
        string this[string propertyName] { get; }

        /// <summary>
        /// Deserializes the unit's input as T; the context is optional.
        /// </summary>
        T GetInput<T>(ISerializationContext serializationContext = null) where T : class;
    }
}

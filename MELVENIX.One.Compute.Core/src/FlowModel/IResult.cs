/*
 * Exposes a result that callers read back as a requested reference type.
 */
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel {
    public interface IResult {
        T GetResult<T>(ISerializationContext serializationContext = null) where T : class;
    }
}

/*
 * Hands out the Json.NET serializer that serialization code should use.
 */
using Newtonsoft.Json;

namespace MELVENIX.One.Compute.Core.Serialization
{
    public interface ISerializationContext
    {
        JsonSerializer GetJsonSerializer();
    }
}

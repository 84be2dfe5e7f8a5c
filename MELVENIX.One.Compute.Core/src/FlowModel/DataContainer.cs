/*
 * Wraps any object as a JSON token plus its assembly-qualified type name so it can travel as a
 * data contract, and keeps the live object cached. Wrap runs once in the constructor. Get lazily
 * calls Unwrap the first time the object is asked for, for example after deserialization. Both
 * sides use the context's serializer when one is given, and otherwise the same default settings.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    [DataContract]
    public class DataContainer
    {
        private const int CurrentVersion = 1;

        /// <summary>
        /// Not a data member, so a deserialized container starts with this null and Get rebuilds
        /// the object from Content.
        /// </summary>
        private object data;

        public DataContainer()
        {
        }

        public DataContainer(object data, ISerializationContext serializationContext = null)
        {
            Version = CurrentVersion;
            this.data = data;
            // A null object leaves Content and ContentType null, so a later Get returns null.
            if (data is null)
                return;
            Wrap(data, serializationContext);
        }

        [DataMember]
        public int Version { get; private set; }

        [DataMember]
        public JToken Content { get; set; }

        [DataMember]
        public string ContentType { get; set; }

        public object Get(ISerializationContext serializationContext = null, Type type = null)
        {
            // The first non-null result is cached, so later calls return it even when they ask for
            // another type. A null result is not cached and is retried on the next call.
            return data ??= Unwrap(serializationContext, type);
        }

        public T Get<T>(ISerializationContext serializationContext = null) where T : class
        {
            // Yields null when the unwrapped object is not a T.
            return Get(serializationContext, typeof(T)) as T;
        }

        private void Wrap(object o, ISerializationContext serializationContext)
        {
            // Storing the assembly-qualified name lets Unwrap resolve the exact type with
            // Type.GetType.
            ContentType = o.GetType().AssemblyQualifiedName;
            var jsonSerializer = serializationContext?.GetJsonSerializer();
            if (jsonSerializer is not null) {
                Content = JToken.FromObject(o, jsonSerializer);
            }
            else {
                var jsonSerializerSettings = new JsonSerializerSettings {
                    TypeNameHandling = TypeNameHandling.Objects,
                    SerializationBinder = new MelvenixPrefixJsonSerializationBinder(),
                    DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
                };
                // The default settings embed type names for objects, pass them through
                // MelvenixPrefixJsonSerializationBinder, and leave out default values.
                Content = JToken.Parse(JsonConvert.SerializeObject(o, jsonSerializerSettings));
            }
        }

        private object Unwrap(ISerializationContext serializationContext, Type type)
        {
            var jsonSerializer = serializationContext?.GetJsonSerializer() ?? JsonSerializer.Create(
                new JsonSerializerSettings {
                    TypeNameHandling = TypeNameHandling.Objects,
                    SerializationBinder = new MelvenixPrefixJsonSerializationBinder(),
                    DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
                }
            );

            // The stored type name and the requested type are used for content of every version;
            // without a stored type, the type names embedded in the JSON decide.
            if (!string.IsNullOrEmpty(ContentType)) {
                var jTokenType = Type.GetType(ContentType);
                // Example: stored type Derived and requested type Base; Base is assignable from
                // Derived, so Derived is built and its extra members survive.
                if (jTokenType is not null && type is not null && type.IsAssignableFrom(jTokenType)) {
                    return Content?.ToObject(jTokenType, jsonSerializer);
                }

                if (type is not null) {
                    // Reached when the requested type is not a base of the stored one, or when the
                    // stored name no longer resolves; the content is then read as the requested
                    // type.
                    return Content?.ToObject(type, jsonSerializer);
                }
            }

            // Reached when no type name was stored or no type was requested; the serializer relies
            // on the type names embedded in the JSON.
            return Content?.ToObject<object>(jsonSerializer);
        }
    }
}

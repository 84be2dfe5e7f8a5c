namespace MELVENIX.One.Compute.StorageLibrary.Services
{
    using MELVENIX.One.Compute.Core.FlowModel;
    using MELVENIX.One.Compute.Core.Serialization;
    using MELVENIX.One.Compute.StorageLibrary.Entities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    /// <summary>
    /// This is a base class for storage flow model services.
    /// </summary>
    public abstract class StorageFlowModelService
    {
        private readonly ISerializationBinder serializationBinder;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageFlowModelService"/> class.
        /// </summary>
        /// <param name="serializationBinder">An optional serialization binder for serialization/deserialization of work items.</param>
        protected StorageFlowModelService(ISerializationBinder serializationBinder = null)
        {
            this.serializationBinder = serializationBinder;
        }

        /// <summary>
        /// Deserialize a string assumed to be work item json.
        /// </summary>
        /// <typeparam name="TFlowModelItem">The expected type of the data.</typeparam>
        /// <param name="workItemJson">The json string.</param>
        /// <param name="serializerSettings">Optional custom serialization settings.</param>
        /// <returns>An instance of work item.</returns>
        protected static TFlowModelItem DeserializeObjectFromJson<TFlowModelItem>(string workItemJson, JsonSerializerSettings serializerSettings = null)
        {
            // The defaults here must match those used when the content was written in
            // FlowModelItemEntity, or type names and defaulted members will not round-trip.
            JsonSerializerSettings CreateDefaultSerializerSettings()
            {
                return new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Objects,
                    SerializationBinder = new MelvenixPrefixJsonSerializationBinder(),
                    DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
                };
            }

            // A serializerSettings passed by the caller replaces the defaults entirely; none of
            // the three default options are merged in.
            return JsonConvert.DeserializeObject<TFlowModelItem>(workItemJson, serializerSettings ?? CreateDefaultSerializerSettings());
        }

        /// <summary>
        /// Gets a FlowModelItemEntity serializer object.
        /// </summary>
        /// <returns>A FlowModelItemEntity serializer object.</returns>
        protected JsonSerializer GetSerializer()
        {
            // The binder passed to the constructor takes precedence; without one the prefix binder
            // is used, and both paths use TypeNameHandling.Auto.
            if (serializationBinder != null)
            {
                return new JsonSerializer
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    SerializationBinder = serializationBinder,
                };
            }
            else
            {
                return new JsonSerializer
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    SerializationBinder = new MelvenixPrefixJsonSerializationBinder(),
                };
            }
        }
    }
}

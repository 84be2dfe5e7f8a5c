using MELVENIX.One.Compute.Core.FlowModel;
using Newtonsoft.Json.Serialization;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    ///<inheritdoc cref="AzureStorageFlowModelService{T}"/>
    public class AzureStorageResultService : AzureStorageFlowModelService<Result>
    {
#pragma warning disable CS0618 // Type or member is obsolete
        ///<inheritdoc cref="AzureStorageFlowModelService{T}(string, string, ISerializationBinder)"/>
        public AzureStorageResultService(string storageConnectionString, ISerializationBinder? serializationBinder = null) : base(storageConnectionString, "workitemresults", serializationBinder)
        {
        }
#pragma warning restore CS0618 // Type or member is obsolete
    }
}

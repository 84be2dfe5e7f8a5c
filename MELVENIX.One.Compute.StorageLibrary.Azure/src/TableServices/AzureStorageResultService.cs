using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.StorageLibrary.Table;
using Newtonsoft.Json.Serialization;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    ///<inheritdoc cref="AzureStorageFlowModelService{T}"/>
    public class AzureStorageResultService : AzureStorageFlowModelService<Result>
    {
        ///<inheritdoc cref="AzureStorageFlowModelService{T}(string, string, ISerializationBinder)"/>
        public AzureStorageResultService(string storageConnectionString, ISerializationBinder? serializationBinder = null) : base(storageConnectionString, TableConstants.WorkItemResultsTable, serializationBinder)
        {
        }
    }
}

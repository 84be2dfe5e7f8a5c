using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.StorageLibrary.Table;
using Newtonsoft.Json.Serialization;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    /// <summary>
    /// Helper class that uses Azure Blob Storage and Azure Table Storage to persist FlowSimulation model.
    /// </summary>
    public class AzureStorageWorkItemService : AzureStorageFlowModelService<WorkItem>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageWorkItemService"/> class.
        /// </summary>
        /// <param name="storageConnectionString">Storage account keys to use for storing job and task info.</param>
        /// <param name="serializationBinder">Serializer to use, when serializing the flow model.</param>
        public AzureStorageWorkItemService(string storageConnectionString, ISerializationBinder serializationBinder = null) : 
            base(storageConnectionString, TableConstants.WorkItemsTable, serializationBinder)
        {
        }
    }
}

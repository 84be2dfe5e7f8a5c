/*
 * Wraps a FlowModelItemEntity so it can be stored as a table row. Each public property reads and
 * writes straight through to the wrapped Poco, and the base class carries PartitionKey and RowKey.
 * The one-entity constructor keys the row by JobId and WorkItemId, the three-argument one takes
 * keys from the caller, and the parameterless one sets none. GetItemEntity and
 * ExtractWorkItemContentAsJson give the caller access to the entity itself.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using System.Data.Services.Common;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters
{
    /// <summary>
    /// The row's key is PartitionKey and RowKey; ParentId and BatchNumber are plain properties.
    /// </summary>
    [DataServiceKey("PartitionKey", "RowKey")]
    public class FlowModelItemToAzureStorageTableEntityAdapter : PocoToAzureStorageTableEntityAdapter<FlowModelItemEntity>
    {
        public string JobId
        {
            get
            {
                return Poco.JobId;
            }
            set
            {
                Poco.JobId = value;
            }
        }

        public string Tag
        {
            get
            {
                return Poco.Tag;
            }
            set
            {
                Poco.Tag = value;
            }
        }

        public string WorkItemId
        {
            get
            {
                return Poco.WorkItemId;
            }
            set
            {
                Poco.WorkItemId = value;
            }
        }

        public string ParentId
        {
            get
            {
                return Poco.ParentId;
            }
            set
            {
                Poco.ParentId = value;
            }
        }

        public int BatchNumber
        {
            get
            {
                return Poco.BatchNumber;
            }
            set
            {
                Poco.BatchNumber = value;
            }
        }

        /// <summary>
        /// Binary file that represents the item's content.
        /// </summary>
        public byte[] WorkItemContent
        {
            get
            {
                return Poco.WorkItemContent;
            }
            set
            {
                Poco.WorkItemContent = value;
            }
        }

        /// <summary>
        /// Delegates to the entity, so how WorkItemContent becomes JSON is decided there, not in
        /// this adapter.
        /// </summary>
        public string ExtractWorkItemContentAsJson()
        {
           return  Poco.ExtractWorkItemContentAsJson();
        }
        
        /// <summary>
        /// The base constructor runs first, and then JobId and WorkItemId are read through Poco.
        /// The keys are copied only once, so setting JobId or WorkItemId later does not change
        /// PartitionKey or RowKey here.
        /// </summary>
        public FlowModelItemToAzureStorageTableEntityAdapter(FlowModelItemEntity poco) : base(poco)
        {
            this.PartitionKey = JobId;
            this.RowKey = WorkItemId;
        }

        public FlowModelItemToAzureStorageTableEntityAdapter(FlowModelItemEntity poco, string partitionKey, string rowKey) : base(poco, partitionKey, rowKey)
        {
        }

        public FlowModelItemToAzureStorageTableEntityAdapter() : base()
        {

        }

        public FlowModelItemEntity GetItemEntity()
        {
            return Poco;
        }
    }
}

/*
 * Stores flow model work items of type T in an Azure table and looks each one up by job id as the
 * partition key and work item id as the row key. Writes wrap each item in a FlowModelItemEntity
 * inside an adapter entity. Reads extract the adapter's JSON and turn it back into T with the base
 * class deserializer, which receives the optional serialization binder. Listing methods share one
 * query builder that filters by job, then optionally by parent id and batch number, and they
 * return lazy sequences. Initialize runs from the constructor and creates the table helper that
 * every other method depends on.
 */
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Services;
using Microsoft.Azure.Storage;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    public abstract class AzureStorageFlowModelService<T> : StorageFlowModelService, IFlowModelStorageService<T> where T : class, IFlowModelItem
    {
        private const int PropertyLengthLimit = 65536;
        /// <summary>
        /// Assigned in Initialize during construction rather than at declaration, so it is not
        /// readonly.
        /// </summary>
        private AzureStorageTableHelper<FlowModelItemToAzureStorageTableEntityAdapter> itemsAzureStorageTable;

        protected AzureStorageFlowModelService(string storageConnectionString, string tableName, ISerializationBinder serializationBinder = null)
            : base(serializationBinder)
        {
            this.Initialize(storageConnectionString, tableName);
        }

        /// <summary>
        /// Holds the connection string given to the constructor; the private setter means only
        /// Initialize assigns it.
        /// </summary>
        public string StorageConnectionString { get; private set; }

        public T GetItem(string jobId, string workItemId)
        {
            var query = this.itemsAzureStorageTable.Select().Where(TableFilter.Partition(jobId).And(TableFilter.RowKey(workItemId)));
            var result = this.itemsAzureStorageTable.ExecuteQuery(query).FirstOrDefault();
            // A missing job and work item pair yields null instead of an exception, so callers
            // must check the result.
            if (result == null)
            {
                return null;
            }

            return DeserializeObjectFromJson<T>(result.ExtractWorkItemContentAsJson());
        }

        public async Task<T> GetItemAsync(string jobId, string workItemId)
        {
            var query = this.itemsAzureStorageTable.Select().Where(TableFilter.Partition(jobId).And(TableFilter.RowKey(workItemId)));
            var result = (await this.itemsAzureStorageTable.ExecuteQueryAsync(query)).FirstOrDefault();
            if (result == null)
            {
                return null;
            }

            return DeserializeObjectFromJson<T>(result.ExtractWorkItemContentAsJson());
        }

        /// <summary>
        /// This is an iterator, so the query runs only when the result is enumerated, and
        /// enumerating it twice runs the query twice. Each row is deserialized only as it is
        /// reached.
        /// </summary>
        public IEnumerable<T> GetItems(string jobId, string parentId = null, int batchNumber = 0)
        {
            var result = this.GetEntities(jobId, parentId, batchNumber);
            foreach (var item in result)
            {
                yield return DeserializeObjectFromJson<T>(item.ExtractWorkItemContentAsJson());
            }
        }

        /// <summary>
        /// Builds FlowModelItemProperties from the row's own fields without deserializing the item
        /// JSON. It is lazy in the same way as GetItems.
        /// </summary>
        public IEnumerable<FlowModelItemProperties> GetItemProperties(string jobId, string parentId = null, int batchNumber = 0)
        {
            var result = this.GetEntities(jobId, parentId, batchNumber);
            foreach (var item in result)
            {
                yield return new FlowModelItemProperties(item.JobId, item.WorkItemId, item.Tag, item.ParentId, item.BatchNumber);
            }
        }


        public async Task SaveItemAsync(T workItem)
        {
            var tableEntity = CreateEntityWrapper(workItem);
            await this.itemsAzureStorageTable.AddOrUpdateAsync(tableEntity);
            await Task.Delay(0);
        }

        public async Task SaveItemsAsync(IEnumerable<T> workItems)
        {
            // Every item is queued on one transaction and written by the single CommitAsync after
            // the loop, so nothing in the batch is sent until the whole sequence has been read.
            using (var transaction = this.itemsAzureStorageTable.BeginTransaction(10))
            {
                foreach (var item in workItems)
                {
                    transaction.AddOrUpdate(CreateEntityWrapper(item));
                }

                await transaction.CommitAsync();
            }

            await Task.Delay(0);
        }

        public async Task DeleteItemsAsync(string jobId)
        {
            // With no parent id, the query matches every row in the job's partition, so all items
            // stored for the job are removed.
            var items = this.GetEntities(jobId);
            this.itemsAzureStorageTable.Delete(items);
            await Task.Delay(0);
        }

        private static IEnumerable<string> Chunk(string str, int chunkSize)
        {
            for (int i = 0; i < str.Length; i += chunkSize)
            {
                yield return str.Substring(i, Math.Min(chunkSize, str.Length - i));
            }
        }

        private static FlowModelItemToAzureStorageTableEntityAdapter CreateEntityWrapper(T item)
        {
            return new FlowModelItemToAzureStorageTableEntityAdapter(new FlowModelItemEntity(item));
        }

        private void Initialize(string storageConnectionString, string tableName)
        {
            this.StorageConnectionString = storageConnectionString;
            var storageAccount = new AccountInfo(storageConnectionString);
            this.itemsAzureStorageTable = new AzureStorageTableHelper<FlowModelItemToAzureStorageTableEntityAdapter>(tableName, storageAccount);
        }

        /// <summary>
        /// The default arguments make this a whole-job query; DeleteItemsAsync relies on that.
        /// </summary>
        private IEnumerable<FlowModelItemToAzureStorageTableEntityAdapter> GetEntities(string jobId, string parentId = null, int batchNumber = 0)
        {
            var query = this.GetQuery(jobId, parentId, batchNumber);
            return this.itemsAzureStorageTable.ExecuteQuery(query);
        }

        /// <summary>
        /// The case is chosen by checking parentId first and batchNumber second. For example,
        /// ("job1", "p1", 3) filters on partition job1, ParentId p1 and BatchNumber 3. ("job1",
        /// null, 3) filters on the partition alone and ignores the batch number.
        /// </summary>
        private AzureTableQuery<FlowModelItemToAzureStorageTableEntityAdapter> GetQuery(string jobId, string parentId, int batchNumber)
        {
            if (parentId == null)
            {
                return itemsAzureStorageTable.Select().Where(TableFilter.Partition(jobId));
            }
            else if (batchNumber == 0)
            {
                // A batchNumber of 0 adds no batch filter, so this returns the parent's children
                // across every batch, including batch 0.
                return itemsAzureStorageTable.Select().Where(TableFilter.Partition(jobId).And(TableFilter.Equal("ParentId", parentId)));
            }
            else
            {
                return itemsAzureStorageTable.Select().Where(TableFilter.Partition(jobId).And(TableFilter.Equal("ParentId", parentId))
                                                                                          .And(TableFilter.Equal("BatchNumber", batchNumber)));
            }
        }
    }
}

using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Entities;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.Utilities;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Services;
using MELVENIX.One.Compute.StorageLibrary.Table;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    /// <summary>
    /// Class AzureStorageWorkerStorageService.
    /// Implements the <see cref="IWorkerStorageService" />
    /// </summary>
    /// <seealso cref="IWorkerStorageService" />
    public class AzureStorageWorkerStorageService : IWorkerStorageService
    {
        /// <summary>
        /// The storage account connection string.
        /// </summary>
        public string StorageConnectionString { get; private set; }
        
        /// <summary>
        /// The worker storage table
        /// </summary>
        private readonly AzureStorageTableHelper<WorkerStorageEntity> workerStorageTable;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageWorkerStorageService"/> class.
        /// </summary>
        /// <param name="storageConnectionString">Storage account connection string.</param>
        public AzureStorageWorkerStorageService(string storageConnectionString)
        {
            // Kept public so callers can reach the same storage account this service writes to.
            this.StorageConnectionString = storageConnectionString;
            var accountInfo = new AccountInfo(storageConnectionString);
            // The table name "WorkerStorage" is fixed; all instances share one table per account.
            workerStorageTable = new AzureStorageTableHelper<WorkerStorageEntity>(TableConstants.WorkerStorageTable, accountInfo);
        }

        /// <summary>
        /// Adds a worker storage entity to the table.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        /// <param name="expiry">The expiry.</param>
        public void Add(string jobId, string workerId, DateTime expiry) => workerStorageTable.Add(new WorkerStorageEntity(jobId, workerId, expiry));

        /// <summary>
        /// Adds a worker storage entity to the table asynchronous.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        /// <param name="expiry">The expiry.</param>
        /// <returns></returns>
        public async Task AddAsync(string jobId, string workerId, DateTime expiry) => await workerStorageTable.AddAsync(new WorkerStorageEntity(jobId, workerId, expiry));

        /// <summary>
        /// Gets the worker storage entity.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        /// <returns>WorkerStorageEntity.</returns>
        public IWorkerStorageEntity GetItem(string jobId, string workerId) => workerStorageTable.ExecuteQuery(GetItemQuery(jobId, workerId)).FirstOrDefault();

        /// <summary>
        /// Gets the worker storage entity asynchronous.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        /// <returns>WorkerStorageEntity.</returns>
        public async Task<IWorkerStorageEntity> GetItemAsync(string jobId, string workerId) => (await workerStorageTable.ExecuteQueryAsync(GetItemQuery(jobId, workerId))).FirstOrDefault();

        /// <summary>
        /// Deletes the worker storage entity with the specified job identifier and worker identifier.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        public void Delete(string jobId, string workerId)
        {
            // Deleting an absent record does nothing, so calling Delete twice for the same job and
            // worker is harmless.
            if (GetItem(jobId, workerId) is WorkerStorageEntity workerStorageEntity)
            {
                workerStorageTable.Delete(workerStorageEntity);
            }
        }

        /// <summary>
        /// Deletes the worker storage entity with the specified job identifier and worker identifier
        /// asynchronous.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        /// <returns></returns>
        public async Task DeleteAsync(string jobId, string workerId)
        {
            // The lookup and the delete are two separate calls, so a row removed in between by
            // another caller is not seen here.
            if (await GetItemAsync(jobId, workerId) is WorkerStorageEntity workerStorageEntity)
            {
                await workerStorageTable.DeleteAsync(workerStorageEntity);
            }
        }

        /// <summary>
        /// Deletes all worker storage entities that have been expired.
        /// </summary>
        public void DeleteExpired() => workerStorageTable.ExecuteQuery(DeleteExpiredQuery()).ToList().ForEach(workerStorageEntity
                                        => workerStorageTable.Delete(workerStorageEntity));

        /// <summary>
        /// Deletes all worker storage entities that have been expired
        /// asynchronous.
        /// </summary>
        /// <returns></returns>
        public async Task DeleteExpiredAsync()
        {
            // The full expired set is fetched before any delete runs, and rows are then deleted
            // one at a time in sequence.
            foreach (WorkerStorageEntity workerStorageEntity in await workerStorageTable.ExecuteQueryAsync(DeleteExpiredQuery()))
            {
                await workerStorageTable.DeleteAsync(workerStorageEntity);
            }
        }

        /// <summary>
        /// Gets all items in the the worker storage table.
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<IWorkerStorageEntity> GetItems() => workerStorageTable.ExecuteQuery(workerStorageTable.Get());

        /// <summary>
        /// Clears the entire worker storage table
        /// asynchronous.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        internal async Task ClearAsync() => await workerStorageTable.ClearAsync();
        
        /// <summary>
        /// Gets the item query.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="workerId">The worker identifier.</param>
        /// <returns></returns>
        private AzureTableQuery<WorkerStorageEntity> GetItemQuery(string jobId, string workerId)
        {
            // Keys are escaped here and must be escaped the same way when the row is written, or
            // this lookup finds nothing.
            string partitionKey = TableKeyUtility.Escape(jobId);
            string rowKey = TableKeyUtility.Escape(workerId);
            return workerStorageTable.Select().Where(TableFilter.Partition(partitionKey)
                                                              .And(TableFilter.RowKey(rowKey)));
        }

        /// <summary>
        /// Deletes the expired query.
        /// </summary>
        /// <returns></returns>
        private AzureTableQuery<WorkerStorageEntity> DeleteExpiredQuery()
        {
            // The cut-off is read once per call in UTC, so Expiry values should be stored in UTC
            // for the comparison to hold.
            TableFilter expiredFilter = TableFilter.LessThan("Expiry", DateTime.UtcNow);
            return workerStorageTable.Select().Where(expiredFilter);
        }
    }
}

/*
 * Wraps a table client for one table, typed to one entity class. Queries are built with
 * AzureTableQuery and TableFilter and then run here. Single-row writes go straight to the service.
 * Bulk deletes go through AzureTableTransaction, which groups them by partition. The constructor
 * makes a blocking network call to create the table, so every new helper costs a round trip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Data.Tables;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Table;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Table
{
    /// <summary>
    /// Reads and writes entities of one table, which is created when missing.
    /// </summary>
    public class AzureStorageTableHelper<T> where T : class, ITableEntity, new()
    {
        private readonly TableClient tableClient;

        public AzureStorageTableHelper(string tableName, AccountInfo accountInfo)
        {
            tableClient = new TableClient(accountInfo.ConnectionString, tableName);
            // Runs on every construction; an existing table is left as it is.
            tableClient.CreateIfNotExists();
        }

        public AzureTableQuery<T> Select() => AzureTableQuery<T>.Select();

        /// <summary>
        /// Same as Select: an unfiltered query over the whole table.
        /// </summary>
        public AzureTableQuery<T> Get() => Select();

        /// <summary>
        /// The key goes through the SDK's filter builder, so quotes inside it are escaped.
        /// </summary>
        public AzureTableQuery<T> GetPartition(string partitionKey) => Select().Where(TableFilter.Partition(partitionKey));

        /// <summary>
        /// Lazy: the table is read each time the result is enumerated.
        /// </summary>
        public IEnumerable<T> ExecuteQuery(AzureTableQuery<T> query) => tableClient.Query<T>(query.Filter);

        public async Task<IEnumerable<T>> ExecuteQueryAsync(AzureTableQuery<T> query)
        {
            var result = new List<T>();
            // Follows every page before returning, so all matching rows are held in memory at
            // once.
            await foreach (var entity in tableClient.QueryAsync<T>(query.Filter))
            {
                result.Add(entity);
            }
            return result;
        }

        /// <summary>
        /// Reads one page; pass its continuation token back for the next, null when there is none.
        /// </summary>
        public TableQueryResult<T> ExecutePagedQuery(AzureTableQuery<T> query, string continuationToken)
        {
            // Takes only the first page from the given token; the service decides how many rows a
            // page holds.
            var page = tableClient.Query<T>(query.Filter).AsPages(continuationToken).First();
            return new TableQueryResult<T> { Results = page.Values.ToList(), ContinuationToken = page.ContinuationToken };
        }

        public async Task<TableQueryResult<T>> ExecutePagedQueryAsync(AzureTableQuery<T> query, string continuationToken)
        {
            // Returns inside the loop after the first page; an empty enumeration falls through to
            // an empty list with a null token.
            await foreach (var page in tableClient.QueryAsync<T>(query.Filter).AsPages(continuationToken))
            {
                return new TableQueryResult<T> { Results = page.Values.ToList(), ContinuationToken = page.ContinuationToken };
            }
            return new TableQueryResult<T> { Results = new List<T>() };
        }

        public void Add(T entity) => tableClient.AddEntity(entity);

        public Task AddAsync(T entity) => tableClient.AddEntityAsync(entity);

        /// <summary>
        /// Replace mode removes stored properties that the entity lacks, and no ETag check is made.
        /// </summary>
        public void AddOrUpdate(T entity) => tableClient.UpsertEntity(entity, TableUpdateMode.Replace);

        public Task AddOrUpdateAsync(T entity) => tableClient.UpsertEntityAsync(entity, TableUpdateMode.Replace);

        /// <summary>
        /// Replaces the stored entity if its ETag still matches.
        /// </summary>
        public void Update(T entity) => tableClient.UpdateEntity(entity, entity.ETag, TableUpdateMode.Replace);

        /// <summary>
        /// The update fails with a RequestFailedException when the stored row's ETag no longer
        /// matches the one the entity carries.
        /// </summary>
        public Task UpdateAsync(T entity) => tableClient.UpdateEntityAsync(entity, entity.ETag, TableUpdateMode.Replace);

        /// <summary>
        /// Deletes whatever version is stored, without an ETag check.
        /// </summary>
        public void Delete(T entity) => tableClient.DeleteEntity(entity.PartitionKey, entity.RowKey);

        public void Delete(IEnumerable<T> entities)
        {
            // Deletes are grouped per partition and sent in batches of up to 100. Each batch
            // succeeds or fails on its own, so a failure can leave earlier batches already
            // deleted.
            using var transaction = BeginTransaction();
            foreach (var entity in entities)
            {
                transaction.Delete(entity);
            }
            transaction.Commit();
        }

        public Task DeleteAsync(T entity) => tableClient.DeleteEntityAsync(entity.PartitionKey, entity.RowKey);

        public async Task ClearAsync()
        {
            using var transaction = BeginTransaction();
            // Reads every row into memory first, then deletes them in batches sent one at a time.
            foreach (var entity in await ExecuteQueryAsync(Select()))
            {
                transaction.Delete(entity);
            }
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Collects operations to commit together, with up to maxDegreeOfParallelism batches sent
        /// at once.
        /// </summary>
        public AzureTableTransaction<T> BeginTransaction(int maxDegreeOfParallelism = 1) => new(tableClient, maxDegreeOfParallelism);
    }
}

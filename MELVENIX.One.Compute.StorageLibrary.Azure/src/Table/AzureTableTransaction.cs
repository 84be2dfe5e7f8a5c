/*
 * Buffers adds, upserts and deletes until commit. Commit groups them by partition key and cuts
 * each group into chunks, because a table batch must stay within one partition and 100 operations.
 * The chunks are submitted through ForEachAsync with the configured parallelism. The buffer is
 * emptied before submission, so a failed commit is not resent by a later call. Disposing discards
 * anything not committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Data.Tables;
using MELVENIX.One.Compute.Core.Extensions;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Table
{
    /// <summary>
    /// Operations on one table, committed as one batch per partition of at most 100 operations.
    /// </summary>
    public class AzureTableTransaction<T> : IDisposable where T : class, ITableEntity, new()
    {
        /// <summary>
        /// For example, 250 actions in partition A and 30 in partition B become four batches: 100,
        /// 100 and 50 for A, then 30 for B.
        /// </summary>
        private const int MaxBatchSize = 100;
        private readonly TableClient tableClient;
        private readonly int maxDegreeOfParallelism;
        private readonly List<TableTransactionAction> actions = new();

        internal AzureTableTransaction(TableClient tableClient, int maxDegreeOfParallelism)
        {
            this.tableClient = tableClient;
            // Must be positive or -1; ParallelOptions rejects 0 when the commit runs.
            this.maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public void Add(T entity) => actions.Add(new TableTransactionAction(TableTransactionActionType.Add, entity));

        public void AddOrUpdate(T entity) => actions.Add(new TableTransactionAction(TableTransactionActionType.UpsertReplace, entity));

        public void Delete(T entity) => actions.Add(new TableTransactionAction(TableTransactionActionType.Delete, entity));

        /// <summary>
        /// Blocks the calling thread until every batch has been submitted.
        /// </summary>
        public void Commit() => CommitAsync().GetAwaiter().GetResult();

        public async Task CommitAsync()
        {
            var batches = actions
                .GroupBy(a => a.Entity.PartitionKey)
                .SelectMany(partition => partition.Chunk(MaxBatchSize))
                .ToList();
            actions.Clear();
            // A failing batch faults the call and stops new batches from starting, but batches
            // already submitted stay applied.
            await batches.ForEachAsync(async batch => await tableClient.SubmitTransactionAsync(batch), maxDegreeOfParallelism);
        }

        public void Dispose() => actions.Clear();
    }
}

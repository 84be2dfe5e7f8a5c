/*
 * Stores and reads job properties and per-work-item properties in two Azure tables, one reached
 * through the global account and one through the local account. Public methods build table queries
 * through private helpers, which return adapter entities, and then unwrap those entities into
 * JobProperties or WorkItemProperties. The queries show the key layout: job lookups by user filter
 * on the partition, single-job lookups match the job id against the row key, and work-item rows
 * are partitioned by job id with the work-item id as row key. Saving and deleting touch both
 * tables, and work-item writes and deletes are queued on a transaction that is committed in one
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.JobProperties;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters;
using MELVENIX.One.Compute.StorageLibrary.Table;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    ///<inheritdoc cref="IJobPropertiesService"/>
    public class AzureStorageJobPropertiesService : IJobPropertiesService
    {
        private readonly AzureStorageTableHelper<JobPropertiesToAzureStorageTableEntityAdapter> jobPropertiesTable;
        private readonly AzureStorageTableHelper<WorkItemPropertiesToAzureStorageTableEntityAdapter> workItemPropertiesTable;

        public AzureStorageJobPropertiesService(AccountInfo globalAccountInfo, AccountInfo localAccountInfo)
        {
            // Job rows and work-item rows live in different accounts, so a write that spans both
            // tables is two separate storage calls and not one atomic change.
            jobPropertiesTable = new AzureStorageTableHelper<JobPropertiesToAzureStorageTableEntityAdapter>(TableConstants.JobPropertiesTable, globalAccountInfo);
            workItemPropertiesTable = new AzureStorageTableHelper<WorkItemPropertiesToAzureStorageTableEntityAdapter>(TableConstants.WorkItemPropertiesTable, localAccountInfo);
        }

        ///<inheritdoc />
        public async Task SaveJobPropertiesAsync(Job job)
        {
            // Save job properties object
            var entity = new JobPropertiesToAzureStorageTableEntityAdapter(new JobProperties(job));
            // The job-row write is started but not awaited yet, so it runs while the work-item
            // rows are saved; it is awaited at the end so its result or exception is still
            // observed.
            var jobPropertiesUpdateTask = jobPropertiesTable.AddOrUpdateAsync(entity);

            // Save work item properties objects
            await SaveWorkItemProperties(job.Work);

            await jobPropertiesUpdateTask;
        }

        ///<inheritdoc />
        public async Task SaveWorkItemProperties(WorkItem workItem)
        {
            // Work-item rows are only queued on this operation while the tree is walked, and
            // nothing is sent until CommitAsync.
            using (var operation = workItemPropertiesTable.BeginTransaction(10))
            {
                // Every child that Traverse reports becomes one work-item properties row; the
                // callback ignores its first argument.
                workItem.Traverse((_, child) =>
                {
                    var workItemPropertiesEntity = new WorkItemPropertiesToAzureStorageTableEntityAdapter(new WorkItemProperties(child));
                    operation.AddOrUpdate(workItemPropertiesEntity);
                }, null);

                await operation.CommitAsync();
            }

            await Task.CompletedTask;
        }

        ///<inheritdoc />
        public async Task UpdateJobPropertiesAsync(JobProperties jobProperties)
        {
            // Use the wildcard ETag be able to insert replace entity no matter which node added it
            var entity = new JobPropertiesToAzureStorageTableEntityAdapter(jobProperties)
            {
                ETag = ETag.All
            };

            await jobPropertiesTable.UpdateAsync(entity);
        }

        ///<inheritdoc />
        public async Task<IEnumerable<JobProperties>> GetJobPropertiesUsingTableFilterAsync(string tableFilter)
        {
            var result = await GetJobPropertiesEntitiesUsingTableFilterAsync(tableFilter);
            // Select is deferred, so Unwrap runs over the fetched entities each time the returned
            // sequence is enumerated.
            return result.Select(entity => entity.Unwrap());
        }

        /// <inheritdoc />
        public async Task<(IEnumerable<JobProperties> jobProperties, string continuationToken)> GetJobPropertiesUsingTableFilterInSegmentsAsync(string tableFilter, string? continuationToken = null)
        {
            // Returns one page plus the token for the next; passing null starts at the first page,
            // and passing the returned token back continues from where this page stopped.
            var result = await GetJobPropertiesEntitiesUsingTableFilterInSegmentsAsync(tableFilter, continuationToken);
            return (result.Results.Select(entity => entity.Unwrap()), result.ContinuationToken);
        }

        ///<inheritdoc />
        public async Task<IEnumerable<JobProperties>> GetJobPropertiesForUserAsync(string userId)
        {
            var result = await GetJobPropertiesEntitiesForUserAsync(userId);
            return result.Select(entity => entity.Unwrap());
        }

        ///<inheritdoc />
        public async Task<(IEnumerable<JobProperties> jobProperties, string continuationToken)> GetJobPropertiesForUserInSegmentsAsync(string userId, string? continuationToken = null)
        {
            var result = await GetJobPropertiesEntitiesForUserInSegmentsAsync(userId, continuationToken);
            return (result.Results.Select(entity => entity.Unwrap()), result.ContinuationToken);
        }

        ///<inheritdoc />
        public (IEnumerable<JobProperties> Jobs, string ContinuationToken) GetJobPropertiesForUserInSegments(string userId, string? continuationToken = null)
        {
            // Same paging as the async overload but blocks the caller on the storage request.
            var result = GetJobPropertiesEntitiesForUserInSegments(userId, continuationToken);
            return (result.Results.Select(entity => entity.Unwrap()), result.ContinuationToken);
        }

        ///<inheritdoc />
        public async Task<JobProperties?> GetJobPropertiesAsync(string jobId)
        {
            var entity = await GetJobPropertiesEntityAsync(jobId);
            // Gives null when no row has this job id as its row key.
            return entity?.Unwrap();
        }

        ///<inheritdoc />
        public async Task<IEnumerable<WorkItemProperties>> GetWorkItemProperties(string jobId)
        {
            var entities = await GetWorkItemPropertyEntitiesAsync(jobId);

            // Yields one WorkItemProperties for each stored row of the job; a job with no rows
            // gives an empty sequence.
            return entities.Select(entity => entity.Unwrap());
        }

        ///<inheritdoc />
        public async Task<WorkItemProperties?> GetWorkItemProperties(string jobId, string workItemId)
        {
            var entity = await GetWorkItemPropertyEntityAsync(jobId, workItemId);
            // Gives null when the job has no row with this work-item id.
            return entity?.Unwrap();
        }

        ///<inheritdoc />
        public async Task DeleteJobPropertiesAsync(string jobId)
        {
            // Both lookups start before either is awaited, so the two table queries run
            // concurrently.
            var jobPropertiesEntityTask = GetJobPropertiesEntityAsync(jobId);
            var workItemPropertiesEntitiesTask = GetWorkItemPropertyEntitiesAsync(jobId);

            var jobPropertiesEntity = await jobPropertiesEntityTask;

            // A missing job row is skipped without error, and the work-item rows are still deleted
            // below.
            if (jobPropertiesEntity is not null)
            {
                await jobPropertiesTable.DeleteAsync(jobPropertiesEntity);
            }

            var workItemPropertiesEntities = await workItemPropertiesEntitiesTask;

            // All work-item deletions are queued on one operation and sent together at
            // CommitAsync; with no rows found the loop queues nothing.
            using var operation = workItemPropertiesTable.BeginTransaction(10);

            foreach (var workItemPropertiesEntity in workItemPropertiesEntities)
            {
                operation.Delete(workItemPropertiesEntity);
            }

            await operation.CommitAsync();
        }

        private async Task<JobPropertiesToAzureStorageTableEntityAdapter?> GetJobPropertiesEntityAsync(string jobId)
        {
            // The filter uses the row key alone, across every partition; FirstOrDefault keeps the
            // first match, or null when none exists.
            var query = jobPropertiesTable
                .Select()
                .Where(TableFilter.RowKey(jobId));
            var result = await jobPropertiesTable.ExecuteQueryAsync(query);
            return result.FirstOrDefault();
        }

        private async Task<IEnumerable<JobPropertiesToAzureStorageTableEntityAdapter>> GetJobPropertiesEntitiesUsingTableFilterAsync(string tableFilter)
        {
            // The caller's filter string is used as given, so it must already be a valid table
            // filter expression.
            var query = jobPropertiesTable
                .Select()
                .Where(tableFilter);
            return await jobPropertiesTable.ExecuteQueryAsync(query);
        }

        private async Task<TableQueryResult<JobPropertiesToAzureStorageTableEntityAdapter>> GetJobPropertiesEntitiesUsingTableFilterInSegmentsAsync(string tableFilter, string? continuationToken = null)
        {
            var query = jobPropertiesTable
                .Select()
                .Where(tableFilter);
            return await jobPropertiesTable.ExecutePagedQueryAsync(query, continuationToken);
        }

        private async Task<IEnumerable<JobPropertiesToAzureStorageTableEntityAdapter>> GetJobPropertiesEntitiesForUserAsync(string userId)
        {
            // Reads every job row in the partition named by the user id, with no paging.
            var query = jobPropertiesTable
                .Select()
                .Where(TableFilter.Partition(userId));
            return await jobPropertiesTable.ExecuteQueryAsync(query);
        }

        private async Task<TableQueryResult<JobPropertiesToAzureStorageTableEntityAdapter>> GetJobPropertiesEntitiesForUserInSegmentsAsync(string userId, string? continuationToken = null)
        {
            // Same partition filter as the unpaged query, but returns one page and its
            // continuation token.
            var query = jobPropertiesTable
                .Select()
                .Where(TableFilter.Partition(userId));
            return await jobPropertiesTable.ExecutePagedQueryAsync(query, continuationToken);
        }

        private TableQueryResult<JobPropertiesToAzureStorageTableEntityAdapter> GetJobPropertiesEntitiesForUserInSegments(string userId, string? continuationToken = null)
        {
            var query = jobPropertiesTable
                .Select()
                .Where(TableFilter.Partition(userId));
            return jobPropertiesTable.ExecutePagedQuery(query, continuationToken);
        }

        private async Task<IEnumerable<WorkItemPropertiesToAzureStorageTableEntityAdapter>> GetWorkItemPropertyEntitiesAsync(string jobId)
        {
            // Work-item rows are partitioned by job id, so this reads every work-item row of one
            // job.
            var query = workItemPropertiesTable
                .Select()
                .Where(TableFilter.Partition(jobId));
            return await workItemPropertiesTable.ExecuteQueryAsync(query);
        }

        private async Task<WorkItemPropertiesToAzureStorageTableEntityAdapter?> GetWorkItemPropertyEntityAsync(string jobId, string workItemId)
        {
            // Matching both partition and row key narrows the query to at most one work-item row.
            var query = workItemPropertiesTable
                .Select()
                .Where(TableFilter.Partition(jobId).And(TableFilter.RowKey(workItemId)));
            var result = await workItemPropertiesTable.ExecuteQueryAsync(query);
            return result.FirstOrDefault();
        }
    }
}

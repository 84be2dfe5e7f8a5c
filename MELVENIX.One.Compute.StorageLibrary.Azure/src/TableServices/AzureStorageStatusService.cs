/*
 * Keeps job status and work item status in two Azure storage tables, each reached through its own
 * account, and reads them back as JobInfo and WorkItemInfo objects. Job records are found by user
 * id as partition and job id as row key; work item records use the job id as partition and the
 * item id as row key. Creating a job writes the job record, then adds one record for every item
 * reached by traversing the job's work tree, plus the controller item, through a single
 * transaction. Resuming adds only the items not yet stored. Either account may be null; most
 * operations that need the missing table throw InvalidOperationException.
 */
using Azure;
using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.JobStatus;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Services;
using MELVENIX.One.Compute.StorageLibrary.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    public class AzureStorageStatusService : StorageStatusService, IJobStatusPublisher, IWorkItemStatusService
    {
        /// <summary>
        /// Each account and its table helper stay null when the matching constructor argument is
        /// null, and the methods test the helper field to find out which table is available.
        /// </summary>
        readonly private AccountInfo jobStatusAccount;
        readonly private AccountInfo workItemStatusAccount;
        readonly private AzureStorageTableHelper<JobStatusToAzureStorageTableEntityAdapter> jobStatusAzureStorageTable;
        readonly private AzureStorageTableHelper<WorkItemStatusToAzureStorageTableEntityAdapter> workItemStatusAzureStorageTable;


        /// <summary>
        /// Either account may be null, so a service can be built for job status only, work item
        /// status only, or both.
        /// </summary>
        public AzureStorageStatusService(AccountInfo jobStatusAccount, AccountInfo workItemStatusAccount)
        {
            if (jobStatusAccount != null)
            {
                this.jobStatusAccount = jobStatusAccount;
                jobStatusAzureStorageTable = new AzureStorageTableHelper<JobStatusToAzureStorageTableEntityAdapter>(TableConstants.JobStatusInfoTable, jobStatusAccount);
            }
            
            if (workItemStatusAccount != null) 
            {
                this.workItemStatusAccount = workItemStatusAccount;
                workItemStatusAzureStorageTable = new AzureStorageTableHelper<WorkItemStatusToAzureStorageTableEntityAdapter>(TableConstants.TaskStatusInfoTable, workItemStatusAccount);
            }
        }


        /// <summary>
        /// Null when no job status account was supplied.
        /// </summary>
        public string JobStatusStorageConnectionString => jobStatusAccount?.ConnectionString;
        
        public string WorkItemStatusStorageConnectionString => workItemStatusAccount?.ConnectionString;

        /// <summary>
        /// Both checks run before anything is written. The job status record is added on its own,
        /// outside the work item transaction, so it is stored before the item transaction commits.
        /// </summary>
        void IJobStatusPublisher.HandleJobCreatedEvent(Job job)
        {
            if (string.IsNullOrEmpty(job.UserId)) throw new ArgumentException("No user id given for the job");            
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException($"Unable to create job {job.JobId}. Not configured to perform work item status updates.");

            CreateJobStatusRecord(job);
            using (var operation = workItemStatusAzureStorageTable.BeginTransaction())
            {
                // Each (parent, child) pair from the traversal becomes one record in state None,
                // with the parent's id stored as the child's ParentId.
                job.Work.Traverse((parent, child) =>
                {
                    var entity = new WorkItemStatusToAzureStorageTableEntityAdapter(CreateWorkItemStatusEntity(job, parent, child));
                    operation.Add(entity);
                });
                if (job.JobControllerWork != null)
                {
                    var controllerWork = job.JobControllerWork;
                    // The controller item is passed as both parent and child, so its stored
                    // ParentId is its own id; for an item with id "c1", ParentId becomes "c1".
                    var controllerWorkEntity = new WorkItemStatusToAzureStorageTableEntityAdapter(CreateWorkItemStatusEntity(job, controllerWork, controllerWork));
                    operation.Add(controllerWorkEntity);
                }
                operation.Commit();
            }
        }

        /// <summary>
        /// Resuming an existing flow by appending new work items to the job.
        /// If not specified the existing orchestration will resume at the current point.
        /// </summary>
        void IJobStatusPublisher.HandleResumeJobOrchestrationEvent(Job job)
        {
            if (string.IsNullOrEmpty(job.UserId)) throw new ArgumentException("No user id given for the job");
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException($"Unable to resume job {job.JobId}. Not configured to perform work item status updates.");

            // Keyed by item id so the traversal below can skip items that already have a record;
            // their stored state, progress and message are left untouched.
            var existingItems = GetJobItemInfo(job.JobId).ToDictionary(wi => wi.Id);
            using (var operation = workItemStatusAzureStorageTable.BeginTransaction())
            {
                var newItemCount = 0;
                job.Work.Traverse((parent, child) =>
                {
                    // Items already stored are skipped, so only work appended to the job's tree
                    // gets a new record.
                    if (existingItems.ContainsKey(child.Id)) return;

                    var entity = new WorkItemStatusToAzureStorageTableEntityAdapter(CreateWorkItemStatusEntity(job, parent, child));
                    operation.Add(entity);
                    ++newItemCount;
                });
                if (job.JobControllerWork != null && !existingItems.ContainsKey(job.JobControllerWork.Id)) // Should never happen, but just in case
                {
                    var controllerWork = job.JobControllerWork;
                    var controllerWorkEntity = new WorkItemStatusToAzureStorageTableEntityAdapter(CreateWorkItemStatusEntity(job, controllerWork, controllerWork));
                    operation.Add(controllerWorkEntity);
                    ++newItemCount;
                }

                // When every item already exists, for example all five items of a five-item job,
                // newItemCount stays 0 and Commit is not called.
                if (newItemCount > 0)
                    operation.Commit();
            }
        }

        /// <summary>
        /// No user id is required here. A null UserId makes GetJobStatusRecord match the job id in
        /// any user partition.
        /// </summary>
        void IJobStatusPublisher.HandleJobDeletedEvent(Job job)
        {
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException($"Unable to delete work items for job {job.JobId}. Not configured to perform work item status updates.");

            // GetJobStatusRecord throws when the job status table is not configured, so a service
            // with only a work item account cannot delete jobs.
            var jobStatus = GetJobStatusRecord(job.JobId, job.UserId);
            if (jobStatus != null)
            {
                jobStatusAzureStorageTable.Delete(jobStatus);
            }

            var query = workItemStatusAzureStorageTable.GetPartition(job.JobId);
            var workItemEntities = workItemStatusAzureStorageTable.ExecuteQuery(query).ToList();
            // Returns before calling Delete when the job's partition holds no work item records.
            if (!workItemEntities.Any()) return; // Nothing to delete
            workItemStatusAzureStorageTable.Delete(workItemEntities);
        }

        /// <summary>
        /// Updates one item by reading its record by job id and item id and writing it back, or
        /// creates the record when none is found.
        /// </summary>
        public void UpdateWorkItemStatus(WorkItemInfo workItemInfo)
        {
            AzureTableQuery<WorkItemStatusToAzureStorageTableEntityAdapter> query = AzureTableQuery<WorkItemStatusToAzureStorageTableEntityAdapter>
                        .Select()
                        .Where(TableFilter.Partition(workItemInfo.JobId).And(TableFilter.RowKey(workItemInfo.Id)));

            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to perform work item status updates.");
            var rec = workItemStatusAzureStorageTable.ExecuteQuery(query).FirstOrDefault();
            
            if (rec == null)
            {
                // A missing record is created from a clone of the incoming info.
                rec = new WorkItemStatusToAzureStorageTableEntityAdapter(new WorkItemStatusEntity(workItemInfo.Clone()));
            }
            else
            {
                // Only state, progress, message and duration are overwritten on an existing
                // record; ParentId and the keys keep their stored values.
                rec.State = (int)workItemInfo.Status;
                rec.Progress = workItemInfo.Progress;
                rec.Message = workItemInfo.Message;
                rec.TaskDuration = workItemInfo.WorkDuration;
            }
            workItemStatusAzureStorageTable.AddOrUpdate(rec); // Note: may fail due to update of other instances using parallel processing
        }

        /// <summary>
        /// Groups the incoming infos by job id. For each job it runs one partition query, then
        /// writes all of that job's items in one transaction, so the number of queries and commits
        /// equals the number of distinct job ids.
        /// </summary>
        public void UpdateWorkItemStatus(IEnumerable<WorkItemInfo> workItemInfos)
        {
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to perform work item status updates.");
            // The input is copied to an array because it is enumerated once per distinct job id.
            var workItemInfoArray = workItemInfos.ToArray();
            foreach (var jobId in workItemInfoArray.Select(wi => wi.JobId).Distinct()) // We expect just one
            {
                IEnumerable<WorkItemInfo> jobItems = workItemInfoArray.Where(wi => wi.JobId == jobId);
                var tableQuery = AzureTableQuery<WorkItemStatusToAzureStorageTableEntityAdapter>.Select()
                        .Where(TableFilter.Partition(jobId));
                var tableQueryResult = workItemStatusAzureStorageTable.ExecuteQuery(tableQuery);
                // Lookup by TaskId; ToDictionary throws if the partition returns two records with
                // the same TaskId.
                var itemsById = tableQueryResult.ToDictionary(t => t.TaskId);
                using (var operation = workItemStatusAzureStorageTable.BeginTransaction())
                {
                    foreach (var workItemInfo in jobItems)
                    {
                        // Items with no stored record get a new one, built as in the single-item
                        // overload; existing ones get the same four fields overwritten.
                        WorkItemStatusToAzureStorageTableEntityAdapter rec = itemsById.TryGetValue(workItemInfo.Id, out var statusRec) ? statusRec : null;
                        if (rec == null)
                        {
                            rec = new WorkItemStatusToAzureStorageTableEntityAdapter(new WorkItemStatusEntity(workItemInfo.Clone()));
                        }
                        else
                        {
                            rec.State = (int)workItemInfo.Status;
                            rec.Progress = workItemInfo.Progress;
                            rec.Message = workItemInfo.Message;
                            rec.TaskDuration = workItemInfo.WorkDuration;
                        }
                        operation.AddOrUpdate(rec);
                    }
                    operation.Commit();
                }
            }
        }

        /// <summary>
        /// Requires an existing job record. When jobInfo.UserId is null the record is found by job
        /// id alone in any partition. A missing record raises ArgumentException.
        /// </summary>
        void IJobStatusPublisher.UpdateJobStatus(JobInfo jobInfo)
        {
            if (jobStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to perform job status updates.");
            var rec = GetJobStatusRecord(jobInfo.JobId, jobInfo.UserId) ?? throw new ArgumentException($"No status record for job {jobInfo.JobId} found");
            rec.State = (int)jobInfo.Status;
            rec.Progress = jobInfo.Progress;
            rec.Message = jobInfo.Message;
            rec.TotalComputeSeconds = jobInfo.TotalComputeSeconds;
            rec.DebitedComputeSeconds = jobInfo.DebitedComputeSeconds;
            // A CompletionTime left at DateTime.MinValue is replaced by the current UTC time once the
            // job has ended; while it runs, the stored time is kept.
            rec.CompletionTime = jobInfo.CompletionTime > DateTime.MinValue ? jobInfo.CompletionTime : jobInfo.Status.IsTerminal() ? DateTime.UtcNow : rec.CompletionTime; // Completed or terminated (aborted, faulted) time

            jobStatusAzureStorageTable.Update(rec); // Note: may fail due to update of other instances using parallel processing
        }

        /// <summary>
        /// Lists all job records in the given user's partition. The mapping to JobInfo is a
        /// deferred LINQ Select, so each record is converted while the result is enumerated.
        /// </summary>
        public IEnumerable<JobInfo> GetJobs(string userId)
        {
            if (jobStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access job status.");
            var jobsQuery = jobStatusAzureStorageTable.Select().Where(TableFilter.Partition(userId));
            var result = jobStatusAzureStorageTable.ExecuteQuery(jobsQuery);
            return result.Select(j => new JobInfo()
            {
                JobId = j.JobId,
                UserId = j.UserId,
                PoolId = j.PoolId,
                EnvironmentId = j.EnvironmentId,
                ServiceName = j.ServiceName,
                JobName = j.JobName,
                ClientReference= j.ClientReference,
                Progress = j.Progress,
                Message = j.Message,
                Status = (WorkStatus)j.State,
                TotalComputeSeconds = j.TotalComputeSeconds,
                DebitedComputeSeconds= j.DebitedComputeSeconds,
                StartTime = j.StartTime,
                CompletionTime = j.CompletionTime,
            });
        }

        /// <summary>
        /// With userId null, the job is looked up by job id alone across all user partitions.
        /// Returns null when no record matches; JobId in the result comes from the argument.
        /// </summary>
        public JobInfo GetJobStatus(string jobId, string userId = null)
        {
            if (jobStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access job status.");
            JobStatusToAzureStorageTableEntityAdapter rec = GetJobStatusRecord(jobId, userId);
            if (rec == null) return null;
            return new JobInfo()
            {
                JobId = jobId,
                UserId = rec.UserId,
                PoolId = rec.PoolId,
                EnvironmentId = rec.EnvironmentId,
                ServiceName = rec.ServiceName,
                JobName = rec.JobName,
                ClientReference = rec.ClientReference,
                Progress = rec.Progress,
                Message = rec.Message,
                Status = (WorkStatus)rec.State,
                TotalComputeSeconds = rec.TotalComputeSeconds,
                DebitedComputeSeconds = rec.DebitedComputeSeconds,
                StartTime = rec.StartTime,
                CompletionTime = rec.CompletionTime,
            };
        }

        /// <summary>
        /// Returns the direct children of itemId, meaning records in the job's partition whose
        /// ParentId equals itemId. With notCompletedOnly true, the default, records in state
        /// Archived, Completed or Canceled are left out by the table filter; every other state is
        /// returned.
        /// </summary>
        public IEnumerable<WorkItemInfo> GetPartItemInfo(string jobId, string itemId, bool notCompletedOnly = true)
        {
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access work item status.");

            var itemsQuery = notCompletedOnly ? 
                workItemStatusAzureStorageTable.Select().Where(TableFilter.Partition(jobId).And(TableFilter.Equal("ParentId", itemId))
                    .And(TableFilter.NotEqual("State",(int)WorkStatus.Archived))
                    .And(TableFilter.NotEqual("State", (int)WorkStatus.Completed))
                    .And(TableFilter.NotEqual("State", (int)WorkStatus.Canceled))
                ) :
                workItemStatusAzureStorageTable.Select()
                    .Where(TableFilter.Partition(jobId).And(TableFilter.Equal("ParentId", itemId)));

            var result = workItemStatusAzureStorageTable.ExecuteQuery(itemsQuery);
            return result.Select(t => new WorkItemInfo() { Id = t.TaskId, JobId = jobId, ParentId = t.ParentId, Progress = t.Progress, Status = (WorkStatus)t.State, Message = t.Message, WorkDuration = t.TaskDuration });
        }

        /// <summary>
        /// Returns every record in the job's partition, including the controller item's record,
        /// with no filtering by state.
        /// </summary>
        public IEnumerable<WorkItemInfo> GetJobItemInfo(string jobId)
        {
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access work item status.");
            var itemsQuery = workItemStatusAzureStorageTable.Select().Where(TableFilter.Partition(jobId));
            var result = workItemStatusAzureStorageTable.ExecuteQuery(itemsQuery);
            return result.Select(t => new WorkItemInfo() { Id = t.TaskId, JobId = jobId, ParentId = t.ParentId, Progress = t.Progress, Status = (WorkStatus)t.State, Message = t.Message, WorkDuration = t.TaskDuration });
        }

        /// <summary>
        /// Adds a record for every item in the traversed subtree in one transaction. Unlike the
        /// resume handler, it does not check for ids that are already stored, and it does not test
        /// whether the work item table is configured.
        /// </summary>
        public void AddWorkToJob(Job job, WorkItem work)
        {
            using var operation = workItemStatusAzureStorageTable.BeginTransaction();
            work.Traverse((parent, child) =>
            {
                var entity = new WorkItemStatusToAzureStorageTableEntityAdapter(CreateWorkItemStatusEntity(job, parent, child));
                operation.Add(entity);
            });
            operation.Commit();
        }

        /// <summary>
        /// Point lookup by job id and item id; returns null when no record exists.
        /// </summary>
        public WorkItemInfo GetWorkItemInfo(string jobId, string itemId)
        {
            if (workItemStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access work item status.");
            var itemsQuery = workItemStatusAzureStorageTable.Select().Where(TableFilter.Partition(jobId).And(TableFilter.RowKey(itemId)));
            var result = workItemStatusAzureStorageTable.ExecuteQuery(itemsQuery).FirstOrDefault();
            if (result == null) return null;
            return new WorkItemInfo() { Id = itemId, JobId = jobId, ParentId= result.ParentId, Progress = result.Progress, Status = (WorkStatus)result.State, Message = result.Message, WorkDuration = result.TaskDuration };
        }

        /// <summary>
        /// Every new work item starts in state None with progress 0.0 and the message "Pending";
        /// with no parent, it falls back to the child's own ParentId.
        /// </summary>
        static WorkItemStatusEntity CreateWorkItemStatusEntity(Job job, IFlowModelItem parent, IFlowModelItem child)
        {
            return new WorkItemStatusEntity(job.JobId, child.Id, (int)WorkStatus.None, 0.0, "Pending", parent?.Id ?? child.ParentId);
        }

        /// <summary>
        /// The new job record is set to Queued before it is written, whatever state the Job
        /// carries.
        /// </summary>
        void CreateJobStatusRecord(Job job)
        {
            if (jobStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access job status.");
            var initEntity = new JobStatusEntity(job);
            initEntity.UpdateState(WorkStatus.Queued);
            var entity = new JobStatusToAzureStorageTableEntityAdapter(initEntity);
            jobStatusAzureStorageTable.Add(entity);
        }

        /// <summary>
        /// With userId null the filter is only the row key. For job id "j1", that matches a "j1"
        /// record in any user partition, and the first one returned is used. With userId given, the
        /// lookup is limited to that user's partition.
        /// </summary>
        JobStatusToAzureStorageTableEntityAdapter GetJobStatusRecord(string jobId, string userId)
        {
            if (jobStatusAzureStorageTable == null) throw new InvalidOperationException("Not configured to access job status.");
            var filter = userId == null ? TableFilter.RowKey(jobId) : TableFilter.Partition(userId).And(TableFilter.RowKey(jobId));
            var jobsQuery = jobStatusAzureStorageTable.Select().Where(filter);
            return jobStatusAzureStorageTable.ExecuteQuery(jobsQuery).FirstOrDefault();
        }
    }
}

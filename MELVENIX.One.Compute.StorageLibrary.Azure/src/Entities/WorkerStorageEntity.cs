using System;
using MELVENIX.One.Compute.StorageLibrary.Azure.Utilities;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Entities
{
    /// <summary>
    /// Storage kept for a worker of a job until it expires; keyed by the escaped job and worker ids.
    /// </summary>
    public class WorkerStorageEntity : AzureTableEntity, IWorkerStorageEntity
    {
        public WorkerStorageEntity()
        {
        }

        public WorkerStorageEntity(string jobId, string workerId, DateTime expiry)
        {
            PartitionKey = TableKeyUtility.Escape(jobId);
            RowKey = TableKeyUtility.Escape(workerId);
            JobId = jobId;
            WorkerId = workerId;
            Expiry = expiry;
        }

        public string JobId { get; set; }

        public string WorkerId { get; set; }

        public DateTime Expiry { get; set; }
    }
}

/*
 * Maps a ScheduleWorkEntity onto a table row that holds just JobId and TaskId, both forwarded to
 * the wrapped Poco. The one-entity constructor keys the row by job and task, so every scheduled
 * task of a job shares one partition. The three-argument constructor takes keys from the caller
 * instead.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using System.Data.Services.Common;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class ScheduleWorkToAzureStorageTableEntityAdapter : PocoToAzureStorageTableEntityAdapter<ScheduleWorkEntity>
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

        public string TaskId
        {
            get
            {
                return Poco.TaskId;
            }
            set
            {
                Poco.TaskId = value;
            }
        }

        /// <summary>
        /// Keys are copied once, so later changes to JobId or TaskId are not reflected in them.
        /// </summary>
        public ScheduleWorkToAzureStorageTableEntityAdapter(ScheduleWorkEntity poco) : base(poco)
        {
            this.PartitionKey = JobId;
            this.RowKey = TaskId;
        }

        public ScheduleWorkToAzureStorageTableEntityAdapter(ScheduleWorkEntity poco, string partitionKey, string rowKey) : base(poco, partitionKey, rowKey)
        {
        }

        public ScheduleWorkToAzureStorageTableEntityAdapter() : base()
        {

        }
    }
}

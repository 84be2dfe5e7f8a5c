/*
 * Maps a WorkItemStatusEntity onto a table row, with each property forwarding to the wrapped Poco:
 * parent id, int state, progress, message and a long TaskDuration. The one-entity constructor keys
 * the row by JobId and TaskId, which groups a job's task statuses in one partition. The
 * three-argument constructor takes keys from the caller, and the parameterless one sets none.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using System.Data.Services.Common;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class WorkItemStatusToAzureStorageTableEntityAdapter : PocoToAzureStorageTableEntityAdapter<WorkItemStatusEntity>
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
        
        /// <summary>
        /// State is an int copied as is, with no range check here.
        /// </summary>
        public int State
        {
            get
            {
                return Poco.State;
            }
            set
            {
                Poco.State = value;
            }
        }

        public double Progress
        {
            get
            {
                return Poco.Progress;
            }
            set
            {
                Poco.Progress = value;
            }
        }

        public string Message
        {
            get
            {
                return Poco.Message;
            }
            set
            {
                Poco.Message = value;
            }
        }

        public long TaskDuration
        {
            get
            {
                return Poco.TaskDuration;
            }
            set
            {
                Poco.TaskDuration = value;
            }
        }

        /// <summary>
        /// JobId and TaskId are read through Poco after the base constructor runs. The keys are
        /// copied once and are not updated if those properties change later.
        /// </summary>
        public WorkItemStatusToAzureStorageTableEntityAdapter(WorkItemStatusEntity poco) : base(poco)
        {
            this.PartitionKey = JobId;
            this.RowKey = TaskId;
        }

        public WorkItemStatusToAzureStorageTableEntityAdapter(WorkItemStatusEntity poco, string partitionKey, string rowKey) : base(poco, partitionKey, rowKey)
        {
        }

        public WorkItemStatusToAzureStorageTableEntityAdapter() : base()
        {

        }
    }
}

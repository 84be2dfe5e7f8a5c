/*
 * Maps a JobStatusEntity onto a table row, with each property forwarding to the wrapped Poco. The
 * columns are progress, an int state code, a message, naming and pool fields, compute-second
 * counters, and start and completion times. The one-entity constructor keys the row by UserId and
 * JobId, the same pair JobPropertiesToAzureStorageTableEntityAdapter uses, so a job's status row
 * and properties row share one key pair. The three-argument constructor takes keys from the caller
 * instead, and the parameterless one sets none.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Services.Common;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class JobStatusToAzureStorageTableEntityAdapter : PocoToAzureStorageTableEntityAdapter<JobStatusEntity>
    {
        /// <summary>
        /// DataType(DataType.Text) is DataAnnotations metadata only. Nothing shown reads it, and it
        /// does not itself change how the value is stored.
        /// </summary>
        [DataType(DataType.Text)]
        public string UserId
        {
            get
            {
                return Poco.UserId;
            }
            set
            {
                Poco.UserId = value;
            }
        }

        [DataType(DataType.Text)]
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

        [DataType(DataType.Text)]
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

        /// <summary>
        /// State is a plain int, and no range check happens here, so any value the entity holds is
        /// written.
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

        [DataType(DataType.Text)]
        public string ClientReference
        {
            get
            {
                return Poco.ClientReference;
            }
            set
            {
                Poco.ClientReference = value;
            }
        }

        [DataType(DataType.Text)]
        public string JobName
        {
            get
            {
                return Poco.JobName;
            }
            set
            {
                Poco.JobName = value;
            }
        }

        [DataType(DataType.Text)]
        public string ServiceName
        {
            get
            {
                return Poco.ServiceName;
            }
            set
            {
                Poco.ServiceName = value;
            }
        }

        [DataType(DataType.Text)]
        public string PoolId
        {
            get
            {
                return Poco.PoolId;
            }
            set
            {
                Poco.PoolId = value;
            }
        }

        [DataType(DataType.Text)]
        public string EnvironmentId
        {
            get
            {
                return Poco.EnvironmentId;
            }
            set
            {
                Poco.EnvironmentId = value;
            }
        }

        /// <summary>
        /// Both compute-second counters are long values that the adapter only copies. Neither
        /// counter is derived from the other here.
        /// </summary>
        public long TotalComputeSeconds
        {
            get
            {
                return Poco.TotalComputeSeconds;
            }
            set
            {
                Poco.TotalComputeSeconds = value;
            }
        }

        public long DebitedComputeSeconds
        {
            get
            {
                return Poco.DebitedComputeSeconds;
            }
            set
            {
                Poco.DebitedComputeSeconds = value;
            }
        }

        /// <summary>
        /// StartTime and CompletionTime are non-nullable DateTime values, so an unset time is
        /// default(DateTime), not null.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                return Poco.StartTime;
            }
            set
            {
                Poco.StartTime = value;
            }
        }

        public DateTime CompletionTime
        {
            get
            {
                return Poco.CompletionTime;
            }
            set
            {
                Poco.CompletionTime = value;
            }
        }

        /// <summary>
        /// Keys are read through Poco after the base constructor runs. For example, UserId "u1" and
        /// JobId "j7" give partition "u1" and row "j7".
        /// </summary>
        public JobStatusToAzureStorageTableEntityAdapter(JobStatusEntity poco) : base(poco)
        {
            this.PartitionKey = UserId;
            this.RowKey = JobId;
        }

        public JobStatusToAzureStorageTableEntityAdapter(JobStatusEntity poco, string partitionKey, string rowKey) : base(poco, partitionKey, rowKey)
        {
        }

        public JobStatusToAzureStorageTableEntityAdapter() : base()
        {

        }
    }
}

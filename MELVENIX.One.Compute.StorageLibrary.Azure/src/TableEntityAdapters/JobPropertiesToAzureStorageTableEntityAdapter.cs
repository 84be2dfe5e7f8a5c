/*
 * Maps JobProperties onto a table row by forwarding each property to the wrapped Poco. The row's
 * columns are the job's user, job id, naming, pool, environment, tags, creation time and a
 * serialized content blob. The one-argument constructor keys the row by user and job, which puts
 * all of a user's jobs in one partition with the job id unique inside it. The parameterless
 * constructor sets no keys.
 */
using MELVENIX.One.Compute.Core.JobProperties;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using System;
using System.Data.Services.Common;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class JobPropertiesToAzureStorageTableEntityAdapter : PocoToAzureStorageTableEntityAdapter<JobProperties>
    {
        public DateTime CreationTimestamp
        {
            get
            {
                return Poco.CreationTimestamp;
            }
            set
            {
                Poco.CreationTimestamp = value;
            }
        }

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

        public string Name
        {
            get
            {
                return Poco.Name;
            }
            set
            {
                Poco.Name = value;
            }
        }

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
        /// Serialized job information that can be used to store unanticipated job properties.
        /// </summary>
        public byte[] PropertiesContent
        {
            get
            {
                return Poco.PropertiesContent;
            }
            set
            {
                Poco.PropertiesContent = value;
            }
        }

        /// <summary>
        /// Tags is kept as one string column, and this class does not split or join it.
        /// </summary>
        public string Tags
        {
            get
            {
                return Poco.Tags;
            }
            set
            {
                Poco.Tags = value;
            }
        }

        /// <summary>
        /// No keys are assigned here, so they stay as the base class leaves them until something
        /// sets them.
        /// </summary>
        public JobPropertiesToAzureStorageTableEntityAdapter() : base()
        {

        }

        /// <summary>
        /// Keys are read from the argument, not through Poco. For example, UserId "u1" and JobId
        /// "j7" give partition "u1" and row "j7". Later changes to UserId or JobId are not copied
        /// back into the keys.
        /// </summary>
        public JobPropertiesToAzureStorageTableEntityAdapter(JobProperties jobProperties) : base(jobProperties)
        {
            this.PartitionKey = jobProperties.UserId;
            this.RowKey = jobProperties.JobId;
            this.CreationTimestamp = jobProperties.CreationTimestamp;
        }
    }
}

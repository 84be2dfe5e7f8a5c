/*
 * Maps WorkItemProperties onto a table row by forwarding each property to the wrapped Poco,
 * converting the ResultStorageTypes enum to an int column and back. The one-argument constructor
 * keys the row by JobId and work item Id, which groups a job's work items in one partition. The
 * parameterless constructor sets no keys.
 */
using MELVENIX.One.Compute.Core.JobProperties;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using System.Data.Services.Common;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class WorkItemPropertiesToAzureStorageTableEntityAdapter : PocoToAzureStorageTableEntityAdapter<WorkItemProperties>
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


        public string Id
        {
            get
            {
                return Poco.Id;
            }
            set
            {
                Poco.Id = value;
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

        public string Tag
        {
            get
            {
                return Poco.Tag;
            }
            set
            {
                Poco.Tag = value;
            }
        }

        /// <summary>
        /// The getter returns the enum's underlying number, and the setter casts it back. A C# enum
        /// cast does not check the value, so an int with no matching member is kept unchanged.
        /// </summary>
        public int ResultStorageType
        {
            get
            {
                return (int)Poco.ResultStorageType;
            }
            set
            {
                Poco.ResultStorageType = (ResultStorageTypes)value;
            }
        }

        public string WorkItemDirectory
        {
            get
            {
                return Poco.WorkItemDirectory;
            }
            set
            {
                Poco.WorkItemDirectory = value;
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

        public WorkItemPropertiesToAzureStorageTableEntityAdapter() : base()
        {
        }

        /// <summary>
        /// Keys come from the argument, not through Poco. For example, JobId "j7" and Id "w3" give
        /// partition "j7" and row "w3".
        /// </summary>
        public WorkItemPropertiesToAzureStorageTableEntityAdapter(WorkItemProperties workItemProperties) : base(workItemProperties)
        {
            this.PartitionKey = workItemProperties.JobId;
            this.RowKey = workItemProperties.Id;
        }
    }
}

/*
 * Serializable snapshot of one work item. It copies the item's properties and identifying fields.
 * For a work unit it also records which kinds of result storage its output specifications target
 * and the directory its results go to.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;

namespace MELVENIX.One.Compute.Core.JobProperties;

[DataContract]
public class WorkItemProperties : FlowModelObject, IFlowModelItem
{
    public WorkItemProperties()
    {
    }

    public WorkItemProperties(WorkItem workItem)
        : base(workItem.GetProperties())
    {
        JobId = workItem.JobId;
        Id = workItem.Id;
        Tag = workItem.Tag;
        ParentId = workItem.ParentId;
        BatchNumber = workItem.BatchNumber;

        if (workItem is WorkUnit workUnit)
        {
            // Stays Unknown when the unit has no output specifications or none of them target a
            // lake or a blob directory.
            var storageType = ResultStorageTypes.Unknown;

            // find result storage type from result storages
            if (workUnit.OutputFileSpecifications is not null)
            {
                if (workUnit.OutputFileSpecifications.Any(os => os.DestinationSpecification is ResultLakeStorageSpecification))
                {
                    // Flags combine with |=, so a unit that writes to both kinds ends up with both
                    // bits set.
                    storageType |= ResultStorageTypes.ResultLake;
                    // Example: job j1 and unit u7 give the directory j1/u7.
                    WorkItemDirectory = workUnit.JobId + "/" + workUnit.Id;
                }

                var outputStorageFileSpecification = workUnit.OutputFileSpecifications.FirstOrDefault(os => os.DestinationSpecification is BlobDirectorySpecification);
                if (outputStorageFileSpecification is not null)
                {
                    storageType |= ResultStorageTypes.UserContainer;
                    // Assigned after the lake path, so when both kinds are present the first blob
                    // directory specification's Directory wins.
                    WorkItemDirectory = ((BlobDirectorySpecification)outputStorageFileSpecification.DestinationSpecification).Directory;
                }
            }

            // Items that are not work units keep the enum's default value and a null
            // WorkItemDirectory.
            ResultStorageType = storageType;
        }
    }

    [DataMember]
    [DataType(DataType.Text)]
    public string JobId { get; set; }

    [DataMember]
    [DataType(DataType.Text)]
    public string Id { get; set; }

    [DataMember]
    [DataType(DataType.Text)]
    public string Tag { get; set; }

    [DataMember]
    [DataType(DataType.Text)]
    public string ParentId { get; set; }

    [DataMember]
    public ResultStorageTypes ResultStorageType { get; set; }

    [DataMember]
    [DataType(DataType.Text)]
    public string WorkItemDirectory { get; set; }
}

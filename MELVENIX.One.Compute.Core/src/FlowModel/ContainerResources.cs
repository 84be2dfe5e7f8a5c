/*
 * Plain holder that pairs a container name with a list of file names and has no behavior. Files
 * starts out null until it is assigned.
 */
using System.Collections.Generic;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.Messages;
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    public class ContainerResources
    {
        public string ContainerName { get; set; }
        public List<string> Files { get; set; }
    }
}

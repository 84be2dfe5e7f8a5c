/*
 * Lists the applications a deployment needs and lets callers add a packaged application by id and
 * optional version, or pick out the references of one kind by runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    [DataContract]
    public class DeploymentModel
    {
        [DataMember]
        public List<ApplicationReference> Applications { get; set; } = new();

        public void AddApplicationPackage(string packageId, string version = null)
        {
            // Appends without checking for duplicates, so adding the same package twice gives two
            // entries.
            Applications.Add(new PackagedApplicationReference
            {
                ApplicationPackageId = packageId,
                Version = version
            });
        }

        public IEnumerable<T> GetApplications<T>() where T : ApplicationReference
        {
            // Returns an empty sequence if Applications was set to null.
            return Applications?.OfType<T>().AsEnumerable() ?? Array.Empty<T>();
        }
    }
}

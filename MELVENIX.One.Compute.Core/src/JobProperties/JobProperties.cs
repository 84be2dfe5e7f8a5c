/*
 * Flat, serializable snapshot of a job. The constructor passes the job's property JObject to the
 * base FlowModelObject, copies the job's identifying fields into data members, and stamps the time
 * of the snapshot in UTC.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.JobProperties
{
    [DataContract]
    public class JobProperties : FlowModelObject
    {
        public JobProperties()
        {
        }

        public JobProperties(Job job)
            : base(job.GetProperties())
        {
            // Records when this snapshot was made, not when the job itself was created.
            CreationTimestamp = DateTime.UtcNow;
            UserId = job.UserId;
            JobId = job.JobId;
            ClientReference = job.ClientReference;
            Name = job.Name;
            ServiceName = job.ServiceName;
            PoolId = job.PoolId;
            // EnvironmentId is read through the job's string indexer rather than from a dedicated
            // member, so it reflects that property's value on the job.
            EnvironmentId = job["EnvironmentId"];
            Tags = job.Tags;
        }

        [DataMember]
        public DateTime CreationTimestamp { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string UserId { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string JobId { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string ClientReference { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string Name { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string ServiceName { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string PoolId { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string EnvironmentId { get; set; }

        [DataMember]
        [DataType(DataType.Text)]
        public string Tags { get; set; }
    }
}

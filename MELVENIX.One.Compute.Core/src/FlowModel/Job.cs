/*
 * Holds one user's job and its two optional work trees, and keeps every item in those trees
 * stamped with the job's id. Setting Work, JobControllerWork or JobId walks the affected trees
 * through Join. The order in which these members are set therefore does not matter: whichever is
 * set last re-stamps the trees. Each walk calls OnInitialize on every item again.
 */
using System;
using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// A job of one user; its work tree takes the job's id when the job takes the work.
    /// </summary>
    [DataContract]
    public class Job : FlowModelObject
    {
        /// <summary>
        /// A fresh GUID string, so a new job has an id before one is assigned.
        /// </summary>
        private string jobId = Guid.NewGuid().ToString();
        private WorkItem work;
        private WorkItem jobControllerWork;

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string JobId
        {
            get => jobId;
            set
            {
                jobId = value;
                Join(work);
                Join(jobControllerWork);
            }
        }

        [DataMember]
        public string ClientReference { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public string PoolId { get; set; }

        [DataMember]
        public string Tags { get; set; }

        [DataMember]
        public WorkItem Work
        {
            get => work;
            set => Join(work = value);
        }

        [DataMember]
        public WorkItem JobControllerWork
        {
            get => jobControllerWork;
            set => Join(jobControllerWork = value);
        }

        /// <summary>
        /// Visits root and then every item below it. The root gets a null parent, so its ParentId
        /// and Parent keep whatever they held. Each child is linked to the item directly above it.
        /// A null root does nothing.
        /// </summary>
        private void Join(WorkItem root)
        {
            root?.Traverse((parent, child) =>
            {
                child.JobId = JobId;
                if (parent is not null)
                {
                    child.ParentId = parent.Id;
                    child.Parent = parent;
                }
                child.OnInitialize(this);
            });
        }
    }
}

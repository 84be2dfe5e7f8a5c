using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// Base of every item in a job's work tree.
    /// </summary>
    [DataContract]
    public abstract class WorkItem : FlowModelObject, IFlowModelItem
    {
        protected WorkItem()
        {
            Id = Guid.NewGuid().ToString();
        }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public string ParentId { get; set; }

        /// <summary>
        /// The containing item in memory; not serialized.
        /// </summary>
        public WorkItem Parent { get; set; }

        public WorkItem GetParent() => Parent;

        public virtual IEnumerable<WorkItem> GetDescendants() => [];

        public virtual void OnInitialize(Job job)
        {
        }

        /// <summary>
        /// Calls action with (parent, item) for this item and then for every item below it.
        /// </summary>
        public void Traverse(Action<WorkItem, WorkItem> action, WorkItem parent = null)
        {
            action(parent, this);
            foreach (var child in GetDescendants() ?? [])
            {
                child.Traverse(action, this);
            }
        }
    }
}

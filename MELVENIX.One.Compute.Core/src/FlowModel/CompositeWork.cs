/*
 * Abstract work item that groups child work items under one Parallel flag. The children live in a
 * single list that is also its data member, and Batches and WorkUnits filter that list by runtime
 * type each time they are read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    [DataContract]
    public abstract class CompositeWork : WorkItem
    {
        protected CompositeWork(bool parallel)
        {
            WorkItems = new List<WorkItem>();
            Parallel = parallel;
        }

        protected CompositeWork(bool parallel, IEnumerable<WorkItem> workItems)
        {
            // ToList takes a snapshot, so later changes to the caller's sequence do not reach
            // WorkItems. A null sequence throws.
            WorkItems = workItems.ToList();
            Parallel = parallel;
        }

        [DataMember] public bool Parallel { get; }

        [DataMember]
        public List<WorkItem> WorkItems { get; set; }

        /// <summary>
        /// Builds a new array on every access, holding only nested groups in list order. Adding to
        /// the result does not change WorkItems.
        /// </summary>
        public CompositeWork[] Batches => WorkItems.Where(t => t is CompositeWork).Cast<CompositeWork>().ToArray();

        public WorkUnit[] WorkUnits => WorkItems.Where(t => t is WorkUnit).Cast<WorkUnit>().ToArray();

        public override IEnumerable<WorkItem> GetDescendants()
        {
            return WorkItems;
        }
    }
}

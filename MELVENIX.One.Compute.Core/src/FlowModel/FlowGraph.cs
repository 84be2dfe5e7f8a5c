/*
 * Work item that holds a flat set of work units linked by dependency ids. Initialize indexes the
 * units by id and sets each unit's Parent to this graph. GetWorkUnit, GetInitialWorkUnits and
 * GetDependents read only that index. Initialize runs from the params constructor and from
 * OnInitialize; until then the lookups return null or empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    [DataContract]
    public class FlowGraph : WorkItem
    {
        /// <summary>
        /// Not a data member, so a deserialized graph has no index until Initialize runs again.
        /// </summary>
        private Dictionary<string, WorkUnit> workUnitTable;

        public FlowGraph()
        {
        }

        public FlowGraph(params WorkUnit[] graphUnits)
        {
            WorkItems = graphUnits.ToList();
            Initialize();
        }

        [DataMember]
        public List<WorkUnit> WorkItems { get; set; }

        public override IEnumerable<WorkItem> GetDescendants()
        {
            return WorkItems;
        }

        public override void OnInitialize(Job job)
        {
            Initialize();
        }

        public void Initialize()
        {
            if (WorkItems is null) {
                return;
            }

            // ToDictionary throws on a duplicate or null Id, so unit ids must be unique within one
            // graph.
            workUnitTable = WorkItems.ToDictionary(wi => wi.Id);
            foreach (var workUnit in WorkItems) {
                workUnit.Parent = this;
            }
        }

        public WorkUnit GetWorkUnit(string workUnitId)
        {
            // Returns null for a missing index, an empty id, or an id that is not in this graph.
            if (workUnitTable is null || string.IsNullOrEmpty(workUnitId) || workUnitTable.TryGetValue(workUnitId, out var workUnit) == false)
                return null;
            return workUnit;
        }

        /// <summary>
        /// Example: A has no dependencies and B depends on A and on an outside id X; only A is
        /// initial, because B's dependency A is in the graph while X alone would not count.
        /// </summary>
        public IEnumerable<WorkUnit> GetInitialWorkUnits()
        {
            // A unit is initial when none of its dependencies is a unit of this graph.
            return workUnitTable is not null
                ? workUnitTable
                    .Where(kvp => kvp.Value.Dependencies is null || kvp.Value.Dependencies.All(d => GetWorkUnit(d) is null))
                    .Select(kvp => kvp.Value)
                : Array.Empty<WorkUnit>();
        }

        public IEnumerable<WorkUnit> GetDependents(WorkUnit workUnit)
        {
            // Scans every unit on each call and matches the given unit's Id exactly against each
            // unit's Dependencies list.
            return workUnitTable is not null
                ? workUnitTable
                    .Where(kvp => kvp.Value.Dependencies != null && kvp.Value.Dependencies.Contains(workUnit.Id))
                    .Select(kvp => kvp.Value)
                : Array.Empty<WorkUnit>();
        }
    }
}

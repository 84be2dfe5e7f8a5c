using System;
using System.Collections.Generic;
using System.Linq;

using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.Extensions {
    /// <summary>
    /// Helpers for navigating the work tree (ancestors, dependencies, relative weight) and for
    /// classifying work status.
    /// </summary>
    public static class WorkItemExtensions {
        /// <summary>
        /// Shared empty result, so a failed path search allocates nothing.
        /// </summary>
        private static readonly CompositeWork[] EmptyCollection = [];

        /// <summary>
        /// Returns number which represents fraction of an ancestor work which represents argument workItem.
        /// Value depends on how deeply nested workItem is in relation to ancestor. Parents with multiple child work will
        /// yield results themselves smaller than one.
        /// </summary>
        /// <param name="workItem">work which we want to determine relative weight</param>
        /// <param name="rootItem">Ancestor work which will be root for all relative weight determinations</param>
        /// <returns>Fraction of rootItem work represented by workItem</returns>
        public static double GetRelativeWeight(this WorkItem workItem, WorkItem rootItem) {
            // Path runs from rootItem down to workItem's parent; it is empty when workItem is
            // rootItem or is not under it, giving a weight of 1.
            var pathToItem = workItem.GetAncestors(rootItem).ToArray();
            double relativeProgressShare = 1.0;
            foreach(var item in pathToItem) {
                // Each level divides the share by that level's descendant count, e.g. a root with
                // 4 children, one of which has 5 children, gives 1/4/5 = 0.05 for a grandchild.
                var peersCount = item.GetDescendants().Count();
                relativeProgressShare = relativeProgressShare / peersCount;
            }
            return relativeProgressShare;
        }

        /// <summary>
        /// Returns the composite items from ancestor down to workItem's parent, or an empty
        /// sequence when workItem is not reachable from ancestor.
        /// </summary>
        public static IEnumerable<CompositeWork> GetAncestors(this WorkItem workItem, WorkItem ancestor) {
            var path = new Stack<CompositeWork>();
            if(FindPath(ancestor, workItem, path)) {
                // The collection expression copies the stack before it is returned, so the caller
                // gets its own snapshot.
                return [.. path.Reverse()];
            } else {
                return EmptyCollection;
            }
        }

        public static IEnumerable<WorkUnit> GetDependencies(this WorkUnit workUnit) {
            var graph = workUnit.GetParent() as FlowGraph;
            // With no dependencies and no graph there is nothing to resolve, so an empty result is
            // returned rather than an error.
            if(workUnit.Dependencies is null || (graph is null && workUnit.Dependencies.Count == 0)) {
                return [];
            } else if(graph is null) {
                throw new InvalidOperationException($"Dependencies can not be resolved because WorkUnit {workUnit} is not part of a FlowGraph");
            } else {
                // Ids the graph cannot resolve are dropped silently instead of raising.
                return workUnit.Dependencies.Select(d => graph.GetWorkUnit(d)).Where(d => d is not null);
            }
        }

        /// <summary>
        /// Aborted, Faulted and Completed are the only end states; anything else may still change.
        /// </summary>
        public static bool IsTerminal(this WorkStatus state) {
            return state == WorkStatus.Aborted || state == WorkStatus.Faulted || state == WorkStatus.Completed;
        }

        /// <summary>
        /// Depth-first search; the stack holds the current chain of composites and is popped on
        /// backtrack, so it holds the full path only when true is returned.
        /// </summary>
        private static bool FindPath(WorkItem item, WorkItem targetItem, Stack<CompositeWork> path) {
            if(item.Equals(targetItem)) {
                return true;
            }
            // Depth search
            if(item is CompositeWork currentWork) {
                path.Push(currentWork);
                // Any stops at the first match, which leaves the matching branch on the stack.
                if(currentWork.WorkItems.Any(subItem => FindPath(subItem, targetItem, path))) {
                    return true;
                }
                path.Pop();
            }
            return false;
        }
    }
}

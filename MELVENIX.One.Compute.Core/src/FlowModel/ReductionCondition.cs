/*
 * Selects whether reduction starts once all work completes or at the first completion.
 */
namespace MELVENIX.One.Compute.Core.FlowModel {
    public enum ReductionCondition {
        StartReductionWhenAllCompleted,
        StartReductionOnFirstCompletion
    }
}

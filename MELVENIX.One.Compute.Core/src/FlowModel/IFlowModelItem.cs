/*
 * Common identity of stored flow-model items: job, id, parent, tag and batch number.
 */
namespace MELVENIX.One.Compute.Core.FlowModel
{
    public interface IFlowModelItem
    {
        string JobId { get; }
        string Id { get; }
        string Tag { get; }
        string ParentId { get; }
        int BatchNumber { get;  }
    }
}

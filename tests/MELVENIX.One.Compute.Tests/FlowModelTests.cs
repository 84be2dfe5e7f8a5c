using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.FlowModel;
using Xunit;

namespace MELVENIX.One.Compute.Tests;

public class FlowModelTests
{
    [Fact]
    public void JobJoinsItsFlowGraph()
    {
        var first = new WorkUnit { Id = "a" };
        var second = new WorkUnit { Id = "b", Dependencies = ["a"] };
        var graph = new FlowGraph { Id = "g", WorkItems = [first, second] };
        var job = new Job { JobId = "job1", Work = graph };

        Assert.All(new WorkItem[] { graph, first, second }, w => Assert.Equal(job.JobId, w.JobId));
        Assert.Equal("g", second.ParentId);
        Assert.Same(first, second.GetDependencies().Single());
        Assert.Same(first, graph.GetInitialWorkUnits().Single());
        Assert.Same(second, graph.GetDependents(first).Single());
    }
}

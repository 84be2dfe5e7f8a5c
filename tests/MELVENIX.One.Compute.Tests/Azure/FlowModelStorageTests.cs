/*
 * Integration tests of the work-item and result table services against the storage emulator. One
 * test stores a flow graph and its work units and reads them back, checking that dependencies,
 * inputs and job links can still be resolved. The other saves results under one job with various
 * parents and batch numbers, then selects and deletes them.
 */
using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableServices;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Azure;

public class FlowModelStorageTests
{
    private const string Storage = "UseDevelopmentStorage=true";

    [Fact]
    public async Task StoredFlowGraphComesBackWithResolvableUnits()
    {
        var service = new AzureStorageWorkItemService(Storage);
        // Unit b depends on a, and only a carries input data.
        var graph = new FlowGraph(new WorkUnit { Id = "a", Input = new DataContainer("in") }, new WorkUnit { Id = "b", Dependencies = ["a"] });
        var job = new Job { UserId = "u", Work = graph };

        // The graph and its units are saved as separate rows, which is why GetItems later counts
        // 3.
        await service.SaveItemAsync(graph);
        await service.SaveItemsAsync(graph.WorkItems);

        var readBack = (FlowGraph)service.GetItem(job.JobId, graph.Id);
        // The Job is discarded; it is only built around the read-back graph ahead of the checks
        // that follow.
        _ = new Job { JobId = job.JobId, Work = readBack };
        var b = readBack.GetWorkUnit("b");
        Assert.Equal("a", b.GetDependencies().Single().Id);
        Assert.Equal("in", readBack.GetWorkUnit("a").GetInput<string>());
        // Only a has no dependencies, so it is the only initial unit.
        Assert.Equal(["a"], readBack.GetInitialWorkUnits().Select(u => u.Id));
        Assert.Equal((job.JobId, graph.Id), (b.JobId, b.ParentId));
        Assert.Equal("a", ((WorkUnit)await service.GetItemAsync(job.JobId, "a")).Id);
        Assert.Equal(3, service.GetItems(job.JobId).Count());
    }

    [Fact]
    public async Task ItemsAreSelectedByJobParentAndBatchAndDeleted()
    {
        var service = new AzureStorageResultService(Storage);
        var jobId = "job'" + Guid.NewGuid();
        Result R(string id, string parent, int batch) => new() { JobId = jobId, Id = id, ParentId = parent, BatchNumber = batch, Tag = "t" + id, Output = new DataContainer(id) };
        await service.SaveItemAsync(R("p", null, 0));
        await service.SaveItemsAsync([R("r1", "p", 1), R("r2", "p", 2), R("r3", "p'q", 2)]);
        // Saving r1 again replaces the row, so the job still holds 4 results.
        await service.SaveItemAsync(R("r1", "p", 1));

        Assert.Equal("r2", service.GetItem(jobId, "r2").GetResult<string>());
        Assert.Null(await service.GetItemAsync(jobId, "none"));
        Assert.Equal(4, service.GetItems(jobId).Count());
        // With a null parent the batch number does not narrow the query: all 4 results come back.
        Assert.Equal(4, service.GetItems(jobId, null, 2).Count());
        // Parent "p" matches r1 and r2 exactly. r3's parent "p'q" and the root result with no
        // parent are left out.
        Assert.Equal(["r1", "r2"], service.GetItems(jobId, "p").Select(r => r.Id).Order());
        Assert.Equal("r2", service.GetItems(jobId, "p", 2).Single().Id);
        Assert.Equal("r3", service.GetItems(jobId, "p'q").Single().Id);
        // Parent "p" and batch 1 select only r1.
        var props = service.GetItemProperties(jobId, "p", 1).Single();
        Assert.Equal((jobId, "r1", "tr1", "p", 1), (props.JobId, props.Id, props.Tag, props.ParentId, props.BatchNumber));

        // Deletes every result of the job.
        await service.DeleteItemsAsync(jobId);
        Assert.Empty(service.GetItemProperties(jobId));
    }
}

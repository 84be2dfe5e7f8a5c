using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.JobStatus;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableServices;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Azure;

public class StatusServiceTests
{
    private const string Storage = "UseDevelopmentStorage=true";

    [Fact]
    public void JobCreatedWritesJobAndWorkItemRows()
    {
        var account = new AccountInfo(Storage);
        var service = new AzureStorageStatusService(account, account);
        var graph = new FlowGraph(new WorkUnit { Id = "a" }, new WorkUnit { Id = "b", Dependencies = ["a"] });
        var job = new Job { UserId = "user-" + Guid.NewGuid(), Work = graph };

        ((IJobStatusPublisher)service).HandleJobCreatedEvent(job);
        service.UpdateWorkItemStatus(job.JobId, "a", graph.Id, WorkStatus.Completed, 1.0);

        Assert.Equal(WorkStatus.Queued, service.GetJobStatus(job).Status);
        var items = service.GetJobItemInfo(job.JobId).ToDictionary(i => i.Id);
        Assert.Equal(3, items.Count);
        Assert.Equal(WorkStatus.Completed, items["a"].Status);
        Assert.Equal(graph.Id, items["b"].ParentId);
        Assert.Equal("b", service.GetPartItemInfo(job.JobId, graph.Id).Single().Id);
    }
}

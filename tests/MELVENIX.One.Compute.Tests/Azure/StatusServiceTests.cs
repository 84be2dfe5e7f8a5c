/*
 * Checks the Azure table-backed job status service against the local storage emulator, using the
 * same account for the jobs table and the work-item table. CreatedJob raises the job-created event
 * on a new service to seed one job row and one row per work item. Each test then drives status
 * updates, resume, add-work or delete through either the concrete service or its
 * IJobStatusPublisher interface and reads the rows back. Every job gets a user id containing a
 * fresh Guid, so runs do not collide in the shared tables. The last test shows which calls throw
 * or return nothing when one of the two accounts is null.
 */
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
    private static readonly AccountInfo Account = new(Storage);

    /// <summary>
    /// Returns the same service twice, once typed as the publisher interface, because the event
    /// members are reached through that interface, as the cast below shows. The graph yields three
    /// rows (the graph, "a" and "b"), plus one more for the controller when one is given.
    /// </summary>
    private static (AzureStorageStatusService, IJobStatusPublisher, Job, FlowGraph) CreatedJob(WorkItem controller = null)
    {
        var service = new AzureStorageStatusService(Account, Account);
        var graph = new FlowGraph(new WorkUnit { Id = "a" }, new WorkUnit { Id = "b", Dependencies = ["a"] });
        // A quote in the user id (a partition key) proves the filters are escaped.
        var job = new Job { UserId = "o'brien-" + Guid.NewGuid(), Name = "n", Work = graph, JobControllerWork = controller };
        job["EnvironmentId"] = "env";
        ((IJobStatusPublisher)service).HandleJobCreatedEvent(job);
        return (service, service, job, graph);
    }

    [Fact]
    public void JobCreatedWritesJobAndWorkItemRows()
    {
        var controller = new WorkUnit { Id = "ctl" };
        var (service, _, job, graph) = CreatedJob(controller);
        service.UpdateWorkItemStatus(job.JobId, "a", graph.Id, WorkStatus.Completed, 1.0);

        var info = service.GetJobStatus(job);
        Assert.Equal((WorkStatus.Queued, "n", "env"), (info.Status, info.JobName, info.EnvironmentId));
        var items = service.GetJobItemInfo(job.JobId).ToDictionary(i => i.Id);
        // Four rows: the controller, the graph and the graph's two units.
        Assert.Equal(4, items.Count);
        // The controller row starts with status None and message "Pending", and it names itself as
        // its parent.
        Assert.Equal((WorkStatus.None, "Pending", "ctl"), (items["ctl"].Status, items["ctl"].Message, items["ctl"].ParentId));
        Assert.Equal(WorkStatus.Completed, items["a"].Status);
        Assert.Equal(graph.Id, items["b"].ParentId);
        // By default GetPartItemInfo leaves out the completed "a", so only "b" remains; passing
        // false returns both children.
        Assert.Equal("b", service.GetPartItemInfo(job.JobId, graph.Id).Single().Id);
        Assert.Equal(["a", "b"], service.GetPartItemInfo(job.JobId, graph.Id, notCompletedOnly: false).Select(i => i.Id).Order());
    }

    [Fact]
    public void JobStatusExtensionsUpdateTheJobRow()
    {
        var (service, publisher, job, _) = CreatedJob();

        // A running job keeps the completion time its row started with; the end stamps it.
        publisher.UpdateJobStatus(new JobInfo(job) { Status = WorkStatus.Executing });
        // Publishing Executing does not stamp a completion time.
        Assert.True(Unfinished(service.GetJobStatus(job)));
        service.UpdateJobStatus(job, WorkStatus.Executing, 0.5, "running");
        Assert.Equal((WorkStatus.Executing, 0.5, "running"), Read(service.GetJobStatus(job.JobId)));
        service.UpdateJobStatusMessage(job, "half");
        Assert.Equal((WorkStatus.Executing, 0.5, "half"), Read(service.GetJobStatus(job)));
        Assert.True(Unfinished(service.GetJobStatus(job)));
        service.UpdateJobStatus(job.JobId, WorkStatus.Completed, 1.0, "done");
        // Only the move to Completed changes the completion time, and GetJobs finds the row by
        // user id.
        Assert.Equal((WorkStatus.Completed, 1.0, "done"), Read(service.GetJobs(job.UserId).Single()));
        Assert.False(Unfinished(service.GetJobStatus(job)));

        // An unknown job id throws instead of creating a row.
        Assert.Throws<ArgumentException>(() => service.UpdateJobStatus("no-such-" + Guid.NewGuid(), WorkStatus.Completed, 1.0));
        // The publisher refuses to update a job that has no row.
        var stranger = new Job { UserId = "u-" + Guid.NewGuid() };
        Assert.Throws<ArgumentException>(() => ((IJobStatusPublisher)service).UpdateJobStatus(new JobInfo(stranger)));

        static (WorkStatus, double, string) Read(JobInfo i) => (i.Status, i.Progress, i.Message);
        // A row counts as unfinished while its completion time still equals its start time.
        static bool Unfinished(JobInfo i) => i.CompletionTime == i.StartTime;
    }

    [Fact]
    public void WorkItemStatusUpdatesInsertOrUpdateAndSumDurations()
    {
        var (service, _, job, graph) = CreatedJob();
        // Because "a" already exists, this call only changes its fields, and its parent stays the
        // graph id set at creation.
        service.UpdateWorkItemStatus(new WorkItemInfo { JobId = job.JobId, Id = "a", Status = WorkStatus.Executing, Progress = 0.3, Message = "m", WorkDuration = 5 });
        // "new1" has no row yet, so it is inserted with "a" as its parent.
        service.UpdateWorkItemStatus(new WorkItemInfo { JobId = job.JobId, Id = "new1", ParentId = "a", Status = WorkStatus.Queued, WorkDuration = 1 });
        service.UpdateWorkItemStatus(
        [
            new WorkItemInfo { JobId = job.JobId, Id = "b", Status = WorkStatus.Canceled, WorkDuration = 10 },
            new WorkItemInfo { JobId = job.JobId, Id = "new2", ParentId = graph.Id, Status = WorkStatus.Faulted, WorkDuration = 100 },
        ]);

        var a = service.GetWorkItemInfo(job.JobId, "a");
        Assert.Equal((WorkStatus.Executing, 0.3, "m", graph.Id), (a.Status, a.Progress, a.Message, a.ParentId));
        Assert.Equal("a", service.GetWorkItemInfo(job.JobId, "new1").ParentId);
        Assert.Null(service.GetWorkItemInfo(job.JobId, "none"));
        // Five rows: the graph, "a" and "b" from creation, plus "new1" and "new2".
        Assert.Equal(5, service.GetJobItemInfo(job.JobId).Count());
        // 116 is the sum of the durations written: 5 + 1 + 10 + 100. The graph row was given no
        // duration and adds nothing.
        Assert.Equal(116, service.AggregateJobDuration(job.JobId));
        // Completed, Canceled and Archived children are left out unless asked for.
        Assert.Equal(["a", "new2"], service.GetPartItemInfo(job.JobId, graph.Id).Select(i => i.Id).Order());
        // With false the canceled "b" is included, giving "a", "b" and "new2"; "new1" belongs to
        // "a", not to the graph.
        Assert.Equal(3, service.GetPartItemInfo(job.JobId, graph.Id, false).Count());
    }

    [Fact]
    public void ResumeAddsOnlyNewItemsAndAddWorkToJobAppends()
    {
        var (service, publisher, job, graph) = CreatedJob();
        service.UpdateWorkItemStatus(job.JobId, "a", graph.Id, WorkStatus.Completed, 1.0, "done");

        graph.WorkItems.Add(new WorkUnit { Id = "c" });
        job.Work = graph;
        job.JobControllerWork = new WorkUnit { Id = "ctl" };
        // Resuming twice adds only the missing rows, "c" and "ctl"; rows that already exist keep
        // their status.
        publisher.HandleResumeJobOrchestrationEvent(job);
        publisher.HandleResumeJobOrchestrationEvent(job);
        // AddWorkToJob appends a row under the given parent.
        service.AddWorkToJob(job, new WorkUnit { Id = "extra", ParentId = "ctl" });

        var items = service.GetJobItemInfo(job.JobId).ToDictionary(i => i.Id);
        Assert.Equal(new[] { "a", "b", "c", "ctl", "extra", graph.Id }.Order(), items.Keys.Order());
        // "a" keeps the Completed status and message written before the resume.
        Assert.Equal((WorkStatus.Completed, "done"), (items["a"].Status, items["a"].Message));
        Assert.Equal((WorkStatus.None, graph.Id), (items["c"].Status, items["c"].ParentId));
        Assert.Equal("ctl", items["extra"].ParentId);
    }

    [Fact]
    public void JobDeletedRemovesTheJobsRows()
    {
        var (service, publisher, job, _) = CreatedJob();
        var (_, _, other, _) = CreatedJob();

        publisher.HandleJobDeletedEvent(job);

        Assert.Null(service.GetJobStatus(job.JobId));
        Assert.Empty(service.GetJobItemInfo(job.JobId));
        // The other job's three rows are untouched.
        Assert.Equal(3, service.GetJobItemInfo(other.JobId).Count());
        // Deleting a job that is already gone does not throw.
        publisher.HandleJobDeletedEvent(job);
    }

    [Fact]
    public void RefusesJobsWithoutUserAndMissingTables()
    {
        IJobStatusPublisher full = new AzureStorageStatusService(Account, Account);
        var anonymous = new Job { Work = new WorkUnit() };
        // A job without a user id is refused by both creation and resume.
        Assert.Throws<ArgumentException>(() => full.HandleJobCreatedEvent(anonymous));
        Assert.Throws<ArgumentException>(() => full.HandleResumeJobOrchestrationEvent(anonymous));

        var job = new Job { UserId = "u-" + Guid.NewGuid(), Work = new WorkUnit() };
        var jobsOnly = new AzureStorageStatusService(Account, null);
        // Without the second account, creating the job and the work-item calls throw, while the
        // job status lookup returns null.
        Assert.Throws<InvalidOperationException>(() => ((IJobStatusPublisher)jobsOnly).HandleJobCreatedEvent(job));
        Assert.Null(jobsOnly.GetJobStatus(job.JobId));
        Assert.Throws<InvalidOperationException>(() => jobsOnly.GetJobItemInfo(job.JobId));
        Assert.Throws<InvalidOperationException>(() => jobsOnly.UpdateWorkItemStatus(new WorkItemInfo { JobId = job.JobId, Id = "x" }));

        var itemsOnly = new AzureStorageStatusService(null, Account);
        // Without the first account, listing and creating jobs throw, but reading work items
        // returns an empty result.
        Assert.Throws<InvalidOperationException>(() => itemsOnly.GetJobs(job.UserId));
        Assert.Throws<InvalidOperationException>(() => ((IJobStatusPublisher)itemsOnly).HandleJobCreatedEvent(job));
        Assert.Empty(itemsOnly.GetJobItemInfo(job.JobId));
    }
}

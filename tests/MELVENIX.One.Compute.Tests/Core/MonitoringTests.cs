/*
 * Exercises the job monitor against a substituted platform client whose job-status and work-item
 * replies are queued in order, so each poll takes the next reply and the last reply repeats. The
 * tests check which job and work-item events the monitor raises for a scripted run, that failed
 * requests are retried, and what a bounded wait returns. The last tests cover the scheduler
 * helpers that submit or cancel a job and then await its monitor. They also check the progress
 * value that status-change events carry.
 */
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.PlatformClient;
using MELVENIX.One.Compute.Core.Scheduling;
using NSubstitute;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Core;

public class MonitoringTests
{
    /// <summary>
    /// Every reply is for job "j" and carries the status name as its message, so
    /// Info(WorkStatus.Executing, 0.5) yields status Executing with progress 0.5.
    /// </summary>
    private static JobInfo Info(WorkStatus status, double progress) => new() { JobId = "j", Status = status, Progress = progress, Message = status.ToString() };

    /// <summary>
    /// Runs the wait on the thread pool with a token that fires after the given seconds, so a
    /// monitor that never reaches a terminal status ends the wait instead of hanging the test, and
    /// the wrong status then fails the assertion.
    /// </summary>
    private static Task<WorkStatus> Await(JobMonitor monitor, int seconds = 20) =>
        Task.Run(() => monitor.AwaitJobTerminationAsync(new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token));

    [Fact]
    public async Task MonitorRaisesEventsAndReturnsTerminalStatus()
    {
        var client = Substitute.For<IOneComputePlatformClient>();
        // The job is Executing at 0.5 on the first poll and Completed at 1 from the second poll
        // on.
        client.GetJobStatusAsync("j").Returns(Info(WorkStatus.Executing, 0.5), Info(WorkStatus.Completed, 1));
        var done = new WorkItemInfo { JobId = "j", Id = "b", Status = WorkStatus.Completed, Progress = 1 };
        // Item "b" is already Completed on the first poll, while "a" moves from Executing at 0.5
        // to Completed on the second.
        client.GetWorkItemInfoAsync("j").Returns(
            [new WorkItemInfo { JobId = "j", Id = "a", Status = WorkStatus.Executing, Progress = 0.5 }, done],
            [new WorkItemInfo { JobId = "j", Id = "a", Status = WorkStatus.Completed, Progress = 1 }, done]);
        var monitor = new JobMonitor(0, client);
        var itemProgress = new List<double>();
        var itemStatus = new List<(string, WorkStatus)>();
        var jobProgress = new List<double>();
        var jobStatus = new List<WorkStatus>();
        // Progress events carry the client, not the monitor, as their sender.
        monitor.WorkItemProgressChanged += (s, e) => { Assert.Same(client, s); itemProgress.Add(e.Progress); };
        monitor.WorkItemStatusChanged += (_, e) => itemStatus.Add((e.WorkItemId, e.WorkStatus));
        monitor.JobProgressChanged += (_, e) => jobProgress.Add(e.Progress);
        monitor.JobStatusChanged += (_, e) => jobStatus.Add(e.WorkStatus);

        monitor.BeginMonitorJob("j", CancellationToken.None);

        Assert.Equal(WorkStatus.Completed, await Await(monitor));
        // The wait ends on the terminal status event; the last progress event is raised just after it.
        SpinWait.SpinUntil(() => jobProgress.Count == 2, 5000);
        // Only "a" at 0.5 raises a progress event; an item that arrives complete is reported
        // through a status event alone.
        Assert.Equal([0.5], itemProgress);
        // Each finished item is reported once, not again on later polls.
        Assert.Equal([("b", WorkStatus.Completed), ("a", WorkStatus.Completed)], itemStatus);
        Assert.Equal([0.5, 1.0], jobProgress);
        // The Executing poll raises no job status event; only the Completed one does.
        Assert.Equal([WorkStatus.Completed], jobStatus);
        // Once the job has ended, a second wait with no token returns the same terminal status.
        Assert.Equal(WorkStatus.Completed, await monitor.AwaitJobTerminationAsync());
    }

    [Fact]
    public async Task FailedStatusRequestsAreRetriedAndTerminalItemWithoutStatusListenerReportsProgress()
    {
        var client = Substitute.For<IOneComputePlatformClient>();
        // The first status request fails with a timeout, then the job reports Executing at 0.5,
        // then Faulted.
        client.GetJobStatusAsync("j").Returns(Task.FromException<JobInfo>(new TimeoutException()), Task.FromResult(Info(WorkStatus.Executing, 0.5)), Task.FromResult(Info(WorkStatus.Faulted, 1)));
        IEnumerable<WorkItemInfo> items = [new WorkItemInfo { Id = "a", Status = WorkStatus.Faulted, Progress = 0.3 }];
        // The item listing fails once, between two good replies that both show item "a" Faulted at
        // 0.3.
        client.GetWorkItemInfoAsync("j").Returns(Task.FromResult(items), Task.FromException<IEnumerable<WorkItemInfo>>(new TimeoutException()), Task.FromResult(items));
        var monitor = new JobMonitor(0, client);
        var progress = new List<(WorkStatus, double)>();
        monitor.WorkItemProgressChanged += (_, e) => progress.Add((e.WorkStatus, e.Progress));

        monitor.BeginMonitorJob("j", CancellationToken.None);

        Assert.Equal(WorkStatus.Faulted, await Await(monitor));
        // With no status listener attached, the faulted item surfaces as a single progress event
        // that carries Executing and its 0.3 progress.
        Assert.Equal([(WorkStatus.Executing, 0.3)], progress);
        // Three requests: the timed-out one, its retry, and the Faulted reply, after which polling
        // stops.
        await client.Received(3).GetJobStatusAsync("j");
    }

    [Fact]
    public async Task CancelledWaitReturnsLastSeenStatus()
    {
        var client = Substitute.For<IOneComputePlatformClient>();
        client.GetJobStatusAsync("j").Returns(Info(WorkStatus.Executing, 0.1));
        client.GetWorkItemInfoAsync("j").Returns([]);
        var monitor = new JobMonitor(0, client);
        using var stop = new CancellationTokenSource();
        monitor.BeginMonitorJob("j", stop.Token);

        // The wait is bounded to two seconds while every poll reports Executing.
        var wait = monitor.AwaitJobTerminationAsync(new CancellationTokenSource(TimeSpan.FromSeconds(2)).Token);
        Assert.False(wait.IsCompleted); // the caller's thread is not held while the job runs
        // When the token fires, the wait returns None rather than throwing, even though the polls
        // report Executing.
        Assert.Equal(WorkStatus.None, await wait);
        // Stops the polling begun with stop.Token once the wait is over.
        stop.Cancel();
    }

    [Fact]
    public async Task SubmitJobAndWaitReturnsMonitorsTerminalStatus()
    {
        var job = new Job();
        var monitor = Substitute.For<IJobMonitor>();
        // Aborted comes only from this stub, so the asserted result shows the helper awaits the
        // monitor that SubmitJobAsync hands back.
        monitor.AwaitJobTerminationAsync(Arg.Any<CancellationToken>()).Returns(WorkStatus.Aborted);
        var scheduler = Substitute.For<IJobScheduler>();
        scheduler.SubmitJobAsync(job).Returns(monitor);

        Assert.Equal(WorkStatus.Aborted, await scheduler.SubmitJobAndWaitForTerminationAsync(job));
    }

    [Fact]
    public async Task CancelJobAndWaitCancelsThenReturnsTerminalStatus()
    {
        var monitor = Substitute.For<IJobMonitor>();
        monitor.AwaitJobTerminationAsync(Arg.Any<CancellationToken>()).Returns(WorkStatus.Completed);
        var scheduler = Substitute.For<IJobScheduler>();
        scheduler.BeginMonitorJobAsync("j").Returns(monitor);

        Assert.Equal(WorkStatus.Completed, await scheduler.CancelJobAndWaitForTerminationAsync("j"));
        // Besides returning the monitor's status, the helper issues exactly one cancel request for
        // the job.
        await scheduler.Received(1).CancelJobAsync("j");
    }

    [Theory]
    [InlineData(WorkStatus.Completed, true)]
    [InlineData(WorkStatus.Faulted, true)]
    [InlineData(WorkStatus.Aborted, true)]
    [InlineData(WorkStatus.Canceled, false)]
    [InlineData(WorkStatus.Executing, false)]
    public void StatusEventsGiveFullProgressOnlyForTerminalStatus(WorkStatus status, bool terminal)
    {
        // Completed, Faulted and Aborted give progress 1, while Canceled, like Executing, gives 0.
        Assert.Equal(terminal ? 1 : 0, JobEventArgs.CreateStatusChangedEvent("j", status).Progress);
        Assert.Equal(terminal ? 1 : 0, WorkItemEventArgs.CreateStatusChangedEvent("j", "w", status).Progress);
    }
}

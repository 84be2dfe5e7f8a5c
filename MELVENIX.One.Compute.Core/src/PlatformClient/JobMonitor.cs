/*
 * Polls the platform client for one job's status and its work items, turns each result into
 * events, and lets callers await the job's end. BeginMonitorJob runs a loop that starts the job
 * request and the work item request together. After each round it raises the work item events,
 * then the job events. The loop stops after a terminal job status, on cancellation, or on an
 * unexpected exception. The constructor subscribes JobStatusChangedHandler, which stores the
 * status in jobStatus and sets jobTerminationEvent; AwaitJobTerminationAsync reads both.
 * reportedWorkItemStatuses lasts across polls, so each terminal status of a work item is reported
 * once.
 */
using System.Diagnostics;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.Core.Extensions;

namespace MELVENIX.One.Compute.Core.PlatformClient;

public class JobMonitor : IJobMonitor
{
	private readonly IOneComputePlatformClient platformClient;
	private readonly ManualResetEvent jobTerminationEvent;
	/// <summary>
	/// Pairs of work item id and terminal status already sent as status events; a pair seen again
	/// in a later poll is not sent again.
	/// </summary>
	private readonly HashSet<(string, WorkStatus)> reportedWorkItemStatuses = new();

	/// <summary>
	/// Only JobStatusChangedHandler writes this, and ProcessJobEvents raises status events just for
	/// terminal statuses, so the value is either None or terminal.
	/// </summary>
	private WorkStatus jobStatus = WorkStatus.None;

	public JobMonitor(int pollingIntervalSeconds, IOneComputePlatformClient platformClient)
	{
		PollingIntervalSeconds = pollingIntervalSeconds;
		this.platformClient = platformClient;

		jobTerminationEvent = new ManualResetEvent(false);
		// This is the first subscription, so the handler records the status and sets the event
		// before any outside subscriber to JobStatusChanged runs.
		JobStatusChanged += JobStatusChangedHandler;
	}

	public event EventHandler<JobEventArgs>? JobStatusChanged;

	public event EventHandler<JobEventArgs>? JobProgressChanged;

	public event EventHandler<WorkItemEventArgs>? WorkItemStatusChanged;

	public event EventHandler<WorkItemEventArgs>? WorkItemProgressChanged;

	public int PollingIntervalSeconds { get; set; }

	public async Task<WorkStatus> AwaitJobTerminationAsync(CancellationToken cancellationToken = default)
	{
		// If the returned status is None, the token was cancelled before any terminal status
		// arrived; cancellation is not thrown, because the delay ignores the token.
		if (jobStatus.IsTerminal()) return jobStatus;

		// Waits without holding the calling thread, checking termination and cancellation every
		// 100 milliseconds.
		do
		{
			await Task.Delay(100, CancellationToken.None);
		} while (!cancellationToken.IsCancellationRequested && !jobTerminationEvent.WaitOne(0));

		return jobStatus;
	}

	/// <summary>
	/// Being async void, callers cannot await or observe this loop. The first one-second delay
	/// ignores the token.
	/// </summary>
	public async void BeginMonitorJob(string jobId, CancellationToken cancellationToken)
	{
		await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);

		async Task Sleep()
		{
			try
			{
				// For example, PollingIntervalSeconds = 5 waits 5000 ms. Cancellation cuts the
				// wait short, and the swallowed exception lets the while condition end the loop.
				await Task.Delay(PollingIntervalSeconds * 1000, cancellationToken);
			}
			catch (OperationCanceledException)
			{
			}
		}

		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				// Both requests start before either is awaited, so they run at the same time.
				var jobInfoTask = platformClient.GetJobStatusAsync(jobId);
				var workItemInfosTask = platformClient.GetWorkItemInfoAsync(jobId);
				FlowModel.JobInfo? jobInfo = null;
				try
				{
					jobInfo = await jobInfoTask;
				}
				catch (Exception)
				{
				}

				// A failed or null job request skips the round and retries after the sleep, so no
				// events are raised for it.
				if (jobInfo is null)
				{
					await Sleep();
					continue;
				}

				var globalStatus = jobInfo.Status;
				// The terminal check is taken now, but the loop breaks only after this round's
				// events have been raised.
				var jobIsTerminated = globalStatus.IsTerminal();

				// A failed work item request is treated like a missing result and retried after
				// the sleep.
				IEnumerable<FlowModel.WorkItemInfo>? workItemInfos = null;
				try
				{
					workItemInfos = await workItemInfosTask;
				}
				catch (Exception)
				{
				}

				if (workItemInfos is null)
				{
					await Sleep();
					continue;
				}

				// Work item events come before job events, so subscribers see work items settle
				// before the job's terminal status.
				ProcessWorkItemEvents(workItemInfos);
				ProcessJobEvents(jobInfo);

				if (jobIsTerminated) break;
			}
			catch (Exception exception)
			{
				// Monitoring stops here, for example when a subscriber's handler throws. If no
				// terminal status was seen, AwaitJobTerminationAsync then returns only on
				// cancellation.
				Trace.WriteLine(exception);
				break;
			}

			await Sleep();
		}
	}

	private void ProcessWorkItemEvents(IEnumerable<FlowModel.WorkItemInfo> workItemInfos)
	{
		foreach (var workItemInfo in workItemInfos)
		{
			// Terminal work items get a status event when someone listens, once for each terminal
			// status; otherwise a progress event is sent, including for terminal items that have
			// no status subscriber.
			if (workItemInfo.Status.IsTerminal() && WorkItemStatusChanged is not null)
			{
				if (reportedWorkItemStatuses.Add((workItemInfo.Id, workItemInfo.Status)))
				{
					WorkItemStatusChanged(platformClient,
						WorkItemEventArgs.CreateStatusChangedEvent(workItemInfo.JobId, workItemInfo.Id, workItemInfo.Status, workItemInfo.Message)
					);
				}
			}
			else
			{
				WorkItemProgressChanged?.Invoke(platformClient,
					WorkItemEventArgs.CreateProgressChangedEvent(workItemInfo.JobId, workItemInfo.Id, workItemInfo.Progress, workItemInfo.Message)
				);
			}
		}
	}

	private void ProcessJobEvents(FlowModel.JobInfo jobInfo)
	{
		if (jobInfo.Status.IsTerminal())
		{
			// A status event is raised only for a terminal job; the progress event below is raised
			// on every successful poll, the last one included.
			JobStatusChanged?.Invoke(platformClient, JobEventArgs.CreateStatusChangedEvent(jobInfo.JobId, jobInfo.Status, jobInfo.Message));
		}

		JobProgressChanged?.Invoke(platformClient, JobEventArgs.CreateProgressChangedEvent(jobInfo.JobId, jobInfo.Progress, jobInfo.Message));
	}

	private void JobStatusChangedHandler(object? sender, JobEventArgs e)
	{
		// For example, a terminal status stored here sets the event, and AwaitJobTerminationAsync
		// returns it within about 100 ms.
		jobStatus = e.WorkStatus;

		if (e.WorkStatus.IsTerminal()) jobTerminationEvent.Set();
	}
}

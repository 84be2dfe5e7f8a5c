/*
 * Event data for one work item's status or progress within a job. The private constructor forces
 * callers through the two factories, which decide the status and progress pairing.
 */
using MELVENIX.One.Compute.Core.Extensions;

namespace MELVENIX.One.Compute.Core.Scheduling;

public class WorkItemEventArgs : EventArgs
{
	private WorkItemEventArgs(string jobId, string workItemId, WorkStatus workStatus, double progress, string? message)
	{
		JobId = jobId;
		WorkItemId = workItemId;
		WorkStatus = workStatus;
		Progress = progress;
		Message = message;
	}

	public string JobId { get; }

	public string WorkItemId { get; }

	public WorkStatus WorkStatus { get; }

	public double Progress { get; }

	public string? Message { get; }

	public static WorkItemEventArgs CreateProgressChangedEvent(string jobId, string workItemId, double progress, string? message = null)
	{
		// Progress events always report Executing, whatever the item's real status, so only status
		// events carry terminal statuses.
		return new WorkItemEventArgs(jobId, workItemId, WorkStatus.Executing, progress, message);
	}

	public static WorkItemEventArgs CreateStatusChangedEvent(string jobId, string workItemId, WorkStatus workStatus, string? message = null)
	{
		// For example, a terminal status yields progress 1d, and anything else yields 0d.
		double progress = workStatus.IsTerminal() ? 1d : 0d;
		return new WorkItemEventArgs(jobId, workItemId, workStatus, progress, message);
	}
}

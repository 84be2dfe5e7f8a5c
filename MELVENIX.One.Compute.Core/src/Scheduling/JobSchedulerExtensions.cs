using System.Threading;
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.FlowModel;

namespace MELVENIX.One.Compute.Core.Scheduling;

public static class JobSchedulerExtensions
{
	public static async Task<WorkStatus> SubmitJobAndWaitForTerminationAsync(this IJobScheduler jobScheduler, Job job)
	{
		return await SubmitJobAndWaitForTerminationAsync(jobScheduler, job, CancellationToken.None);
	}

	public static async Task<WorkStatus> SubmitJobAndWaitForTerminationAsync(this IJobScheduler jobScheduler, Job job, CancellationToken cancellationToken)
	{
		// Submits the job, then blocks until the monitor returned for it sees a terminal status.
		var jobMonitor = await jobScheduler.SubmitJobAsync(job);
		return await jobMonitor.AwaitJobTerminationAsync(cancellationToken);
	}

	public static async Task<WorkStatus> CancelJobAndWaitForTerminationAsync(this IJobScheduler jobScheduler, string jobId)
	{
		return await CancelJobAndWaitForTerminationAsync(jobScheduler, jobId, CancellationToken.None);
	}

	/// <summary>
	/// Asks the scheduler to cancel the job, then waits for its terminal status.
	/// </summary>
	public static async Task<WorkStatus> CancelJobAndWaitForTerminationAsync(this IJobScheduler jobScheduler, string jobId, CancellationToken cancellationToken)
	{
		// Returns when the job reaches a terminal status or the token is cancelled; the monitoring
		// begun here is ended either way.
		var jobMonitor = await jobScheduler.BeginMonitorJobAsync(jobId);
		try
		{
			await jobScheduler.CancelJobAsync(jobId);
			return await jobMonitor.AwaitJobTerminationAsync(cancellationToken);
		}
		finally
		{
			await jobScheduler.EndMonitorJobAsync(jobId);
		}
	}
}

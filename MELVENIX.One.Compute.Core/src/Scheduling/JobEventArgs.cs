/*
 * Event data for job status and progress. It is created only through two factories: progress
 * events always carry Executing, and status events derive progress from the status.
 */
using MELVENIX.One.Compute.Core.Extensions;

namespace MELVENIX.One.Compute.Core.Scheduling;

public class JobEventArgs : EventArgs
{
    private JobEventArgs(string jobId, WorkStatus workStatus, double progress, string? message)
    {
        JobId = jobId;
        WorkStatus = workStatus;
        Progress = progress;
        Message = message;
    }

    public string JobId { get; }

    public WorkStatus WorkStatus { get; }

    public double Progress { get; }

    public string? Message { get; }

    public static JobEventArgs CreateProgressChangedEvent(string jobId, double progress, string? message = null)
    {
        return new JobEventArgs(jobId, WorkStatus.Executing, progress, message);
    }

    public static JobEventArgs CreateStatusChangedEvent(string jobId, WorkStatus workStatus, string? message = null)
    {
        // A terminal status gives progress 1 and any other gives 0. For example, a non-terminal
        // status event reports 0 even partway through.
        double progress = workStatus.IsTerminal() ? 1 : 0;
        return new JobEventArgs(jobId, workStatus, progress, message);
    }
}

namespace MELVENIX.One.Compute.Core.Scheduling
{
    /// <summary>
    /// State of a job or work item; stored as its integer value, so new rows start at None.
    /// </summary>
    public enum WorkStatus
    {
        None,
        Queued,
        Executing,
        Completed,
        Aborted,
        Canceled,
        Faulted,
        Archived
    }
}

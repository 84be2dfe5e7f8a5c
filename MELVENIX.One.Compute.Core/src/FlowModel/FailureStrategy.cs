namespace MELVENIX.One.Compute.Core.FlowModel {
    /// <summary>
    /// Numbering starts at 1, so a default of 0 matches neither member.
    /// </summary>
    public enum FailureStrategy {
        // Complete the whole task with exception if the current task fails,
        FailOnError = 1,
        // Move on with the next task if the current task fails
        ContinueOnError
    }
}

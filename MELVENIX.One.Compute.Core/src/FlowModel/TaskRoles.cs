namespace MELVENIX.One.Compute.Core.FlowModel {

    public enum TaskRoles {
        /// <summary>
        /// Standard task run in a Job's context
        /// </summary>
        Normal,
        /// <summary>
        /// Special tasks which are invoked as part of a reduction task run.Reduction tasks are added to separate queues, depending on their dynamic work characteristics.
        /// </summary>
        ReductionTask,
        /// <summary>
        /// Special tasks which are invoked before running a Job's tasks. This task type is used to prepare the execution agent for a Job's tasks and, usually, is grafted onto the unit of work which represents the whole Job.
        /// </summary>
        JobPreparationTask,
        /// <summary>
        /// Special tasks which are invoked after running a Job's tasks. This task type is used to collect any temporarily created outputs from different tasks and bring them together in one structure (archive postprocessing)
        /// </summary>
        JobReleaseTask,
        /// <summary>
        /// WorkItem tagged with this role will be started as execution entry point by job scheduler
        /// </summary>
        JobControllerTask
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.Services
{
    using MELVENIX.One.Compute.Core.FlowModel;
    using MELVENIX.One.Compute.StorageLibrary.Entities;

    /// <summary>
    /// This class handles job status for a given job.
    /// </summary>
    public abstract class StorageStatusService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StorageStatusService"/> class.
        /// This constructor is kept protected for preventing direct instantiation.
        /// </summary>
        protected StorageStatusService()
        {
        }
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    using System;

    /// <summary>
    /// A storage class to hold worker storage information in the database.
    /// This is information that is required by one or more local nodes to download resources for a specific worker id.
    /// </summary>
    public interface IWorkerStorageEntity
    {
        /// <summary>
        /// Gets job ID of the worker.
        /// </summary>
        string JobId { get; }

        /// <summary>
        /// Gets the worker ID.
        /// </summary>
        string WorkerId { get; }

        /// <summary>
        /// Gets the time when the the worker will expire. At this time this entity and the worker resources will be deleted.
        /// </summary>
        DateTime Expiry { get; }
    }
}

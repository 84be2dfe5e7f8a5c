namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    using System;

    /// <summary>
    /// The data storage entity for scheduling work.
    /// </summary>
    public class ScheduleWorkEntity : ICloneable
    {
        /// <summary>
        /// Gets or sets the job id.
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// Gets or sets the task id.
        /// </summary>
        public string TaskId { get; set; }

        /// <inheritdoc/>
        public virtual object Clone()
        {
            // Shallow copy of the two string ids.
            return MemberwiseClone();
        }
    }
}

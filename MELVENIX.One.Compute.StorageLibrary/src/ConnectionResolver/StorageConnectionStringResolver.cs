namespace MELVENIX.One.Compute.StorageLibrary.ConnectionResolver
{
    using System;

    /// <summary>
    /// Gets the storage connection string.
    /// </summary>
    public class StorageConnectionStringResolver : IStorageConnectionStringResolver
    {
        private const string OneComputeStorageConnectionEnvName = "OneComputeStorageConnectionString";

        /// <summary>
        /// Gets or sets the storage connection string name.
        /// This is read from the environment variable OneComputeStorageConnectionString.
        /// </summary>
        protected string StorageConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageConnectionStringResolver"/> class.
        /// </summary>
        /// <param name="storageConnectionString">The connection string.</param>
        public StorageConnectionStringResolver(string storageConnectionString = null)
        {
            // Overwrite the connection string if it is given as a constructor argument
            if (!string.IsNullOrEmpty(storageConnectionString))
            {
                this.StorageConnectionString = storageConnectionString;
            }
        }

        /// <inheritdoc/>
        public virtual string ResolveStorageConnectionString()
        {
            if (!string.IsNullOrEmpty(this.StorageConnectionString))
            {
                return this.StorageConnectionString;
            }

            // The value is cached once non-empty; a missing variable yields null and is looked up
            // again next time.
            this.StorageConnectionString = Environment.GetEnvironmentVariable(StorageConnectionStringResolver.OneComputeStorageConnectionEnvName);
            return this.StorageConnectionString;
        }
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.ConnectionResolver
{
    using System;

    /// <summary>
    /// Gets the global storage connection string.
    /// </summary>
    public class GlobalStorageConnectionStringResolver : IStorageConnectionStringResolver
    {
        private const string GlobalStorageConnectionEnvName = "GlobalStorageConnectionString";

        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalStorageConnectionStringResolver"/> class.
        /// </summary>
        /// <param name="globalStorageConnectionString">The connection string.</param>
        public GlobalStorageConnectionStringResolver(string globalStorageConnectionString = null)
        {
            // Overwrite the connection string if it is given as a constructor argument
            if (!string.IsNullOrEmpty(globalStorageConnectionString))
            {
                this.GlobalStorageConnectionString = globalStorageConnectionString;
            }
        }

        /// <summary>
        /// Gets or sets the global storage connection string name.
        /// This is read from the environment variable GlobalStorageConnectionString.
        /// </summary>
        protected string GlobalStorageConnectionString { get; set; } = string.Empty;

        /// <inheritdoc/>
        public virtual string ResolveStorageConnectionString()
        {
            if (!string.IsNullOrEmpty(this.GlobalStorageConnectionString))
            {
                return this.GlobalStorageConnectionString;
            }

            // The variable is read lazily and cached; if it is unset the result is null and is
            // read again on the next call.
            this.GlobalStorageConnectionString = Environment.GetEnvironmentVariable(GlobalStorageConnectionStringResolver.GlobalStorageConnectionEnvName);
            return this.GlobalStorageConnectionString;
        }
    }
}

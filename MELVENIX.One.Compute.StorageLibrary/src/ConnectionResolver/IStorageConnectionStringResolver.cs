namespace MELVENIX.One.Compute.StorageLibrary.ConnectionResolver
{
    /// <summary>
    /// Interface for resolving a storage connection string.
    /// </summary>
    public interface IStorageConnectionStringResolver
    {
        /// <summary>
        /// Resolve the storage connection string.
        /// </summary>
        /// <returns>The storage connection string.</returns>
        string ResolveStorageConnectionString();
    }
}

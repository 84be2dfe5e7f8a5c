namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    /// <summary>
    /// Interface for a role entity.
    /// </summary>
    public interface IRoleEntity
    {
        /// <summary>
        /// Gets the role name.
        /// </summary>
        string RoleName { get; }

        /// <summary>
        /// Gets the user id.
        /// </summary>
        string UserId { get; }
    }
}

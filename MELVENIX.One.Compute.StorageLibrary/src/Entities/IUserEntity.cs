namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    /// <summary>
    /// Interface for a user entity.
    /// </summary>
    public interface IUserEntity
    {
        /// <summary>
        /// Gets user's name.
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Gets the user's email id. The email id is used as the User Id.
        /// </summary>
        string UserId { get; }

        /// <summary>
        /// Gets the account id linked to this user entity.
        /// </summary>
        string AccountId { get; }
    }
}

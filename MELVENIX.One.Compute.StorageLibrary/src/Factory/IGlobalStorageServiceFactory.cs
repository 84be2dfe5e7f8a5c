namespace MELVENIX.One.Compute.StorageLibrary.Factory
{
    using MELVENIX.One.Compute.StorageLibrary.Services;

    /// <summary>
    /// A factory class to create instances on storage services.
    /// This is wrapped up in an interface so users have more control of creation of services with specialized settings.
    /// </summary>
    public interface IGlobalStorageServiceFactory
    {
        /// <summary>
        /// Create the account credit balance storage service instance.
        /// </summary>
        /// <returns>An account credit balance storage service instance.</returns>
        IAccountCreditBalanceStorageService CreateAccountCreditBalanceStorageService();

        /// <summary>
        /// Create the account limits storage service instance.
        /// </summary>
        /// <returns>An account limits storage service instance.</returns>
        IAccountLimitsStorageService CreateAccountLimitsStorageService();

        /// <summary>
        /// Create the user storage service instance.
        /// </summary>
        /// <returns>An user storage service instance.</returns>
        IUserStorageService CreateUserStorageService();

        /// <summary>
        /// Create the roles storage service instance.
        /// </summary>
        /// <returns>A roles storage service instance.</returns>
        IRolesStorageService CreateRolesStorageService();
    }
}

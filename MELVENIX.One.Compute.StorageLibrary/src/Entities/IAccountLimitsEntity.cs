namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    /// <summary>
    /// Entity interface for account limits.
    /// </summary>
    public interface IAccountLimitsEntity
    {
        /// <summary>
        /// Gets account id.
        /// </summary>
        string AccountId { get; }

        /// <summary>
        /// Gets minimum credit limit.
        /// </summary>
        double MinimumCreditLimit { get; }
    }
}

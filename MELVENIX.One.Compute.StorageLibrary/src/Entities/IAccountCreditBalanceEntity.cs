namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    /// <summary>
    /// Entity interface for account credit balance.
    /// </summary>
    public interface IAccountCreditBalanceEntity
    {
        /// <summary>
        /// Gets account id.
        /// </summary>
        string AccountId { get; }

        /// <summary>
        /// Gets available credit.
        /// </summary>
        double AvailableCredit { get; }
    }
}

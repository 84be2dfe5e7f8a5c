using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Entities
{
    /// <summary>
    /// Limits of an account; partition and row key are both the account id.
    /// </summary>
    public class AccountLimitsEntity : AzureTableEntity, IAccountLimitsEntity
    {
        public AccountLimitsEntity()
        {
        }

        public AccountLimitsEntity(string accountId, double minimumCreditLimit)
        {
            PartitionKey = RowKey = AccountId = accountId;
            MinimumCreditLimit = minimumCreditLimit;
        }

        public string AccountId { get; set; }

        public double MinimumCreditLimit { get; set; }
    }
}

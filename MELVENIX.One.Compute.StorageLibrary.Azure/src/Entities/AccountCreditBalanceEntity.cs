using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Entities
{
    /// <summary>
    /// Credit of an account; partition and row key are both the account id.
    /// </summary>
    public class AccountCreditBalanceEntity : AzureTableEntity, IAccountCreditBalanceEntity
    {
        public AccountCreditBalanceEntity()
        {
        }

        public AccountCreditBalanceEntity(string accountId, double availableCredit)
        {
            PartitionKey = RowKey = AccountId = accountId;
            AvailableCredit = availableCredit;
        }

        public string AccountId { get; set; }

        public double AvailableCredit { get; set; }
    }
}

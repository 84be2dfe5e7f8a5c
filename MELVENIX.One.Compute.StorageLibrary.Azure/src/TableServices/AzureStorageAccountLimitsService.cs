/*
 * Reads, saves and deletes one limits row per account in an Azure storage table, using a table
 * helper created once from the connection string passed to the constructor. Lookups use the
 * account id as both the partition key and the row key. Deletion reads the row first and removes
 * it only if it is found.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Entities;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Services;
using MELVENIX.One.Compute.StorageLibrary.Table;
using System.Linq;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    public class AzureStorageAccountLimitsService : IAccountLimitsStorageService
    {
        /// <summary>
        /// Readonly and assigned once in the constructor; all members query or write through it.
        /// </summary>
        private readonly AzureStorageTableHelper<AccountLimitsEntity> accountLimitsTable;

        public AzureStorageAccountLimitsService(string storageConnectionString)
        {
            var storageAccount = new AccountInfo(storageConnectionString);
            this.accountLimitsTable = new AzureStorageTableHelper<AccountLimitsEntity>(TableConstants.AccountLimitsTable, storageAccount);
        }

        public IAccountLimitsEntity GetItem(string accountId)
        {
            // The account id fills both key filters, so a row stored under different partition and
            // row keys will not be found here.
            var query = accountLimitsTable.Select().Where(TableFilter.Partition(accountId).And(TableFilter.RowKey(accountId)));
            // Returns null rather than throwing when the account has no limits row.
            return accountLimitsTable.ExecuteQuery(query).FirstOrDefault();
        }

        public async Task<IAccountLimitsEntity> GetItemAsync(string accountId)
        {
            var query = accountLimitsTable.Select().Where(TableFilter.Partition(accountId).And(TableFilter.RowKey(accountId)));
            return (await accountLimitsTable.ExecuteQueryAsync(query)).FirstOrDefault();
        }

        internal async Task SaveAsync(AccountLimitsEntity accountLimitsEntity)
        {
            await accountLimitsTable.AddOrUpdateAsync(accountLimitsEntity);
        }

        internal async Task DeleteAsync(string accountId)
        {
            // Null after the cast means there is nothing to remove, so the delete call is skipped
            // and a missing account causes no error.
            var item = await this.GetItemAsync(accountId) as AccountLimitsEntity;
            if (item != null)
            {
                await accountLimitsTable.DeleteAsync(item);
            }
        }
    }
}

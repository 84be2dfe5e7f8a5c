/*
 * Reads, saves and deletes one credit balance row per account in an Azure storage table, through a
 * table helper built once in the constructor from a connection string. Every lookup uses the
 * account id as both the partition key and the row key, so it can match at most that one key pair.
 * The internal DeleteAsync reuses the public GetItemAsync lookup and removes a row only when one
 * is found.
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
    public class AzureStorageAccountCreditBalanceService : IAccountCreditBalanceStorageService
    {
        /// <summary>
        /// Set only in the constructor and shared by every read, save and delete in this class.
        /// </summary>
        private readonly AzureStorageTableHelper<AccountCreditBalanceEntity> accountCreditBalanceTable;

        public AzureStorageAccountCreditBalanceService(string storageConnectionString)
        {
            var storageAccount = new AccountInfo(storageConnectionString);
            this.accountCreditBalanceTable = new AzureStorageTableHelper<AccountCreditBalanceEntity>(TableConstants.AccountCreditBalanceTable, storageAccount);
        }

        public IAccountCreditBalanceEntity GetItem(string accountId)
        {
            // FirstOrDefault returns null when no row has this key pair, so callers must handle an
            // unknown account.
            var query = accountCreditBalanceTable.Select().Where(TableFilter.Partition(accountId).And(TableFilter.RowKey(accountId)));
            return accountCreditBalanceTable.ExecuteQuery(query).FirstOrDefault();
        }

        public async Task<IAccountCreditBalanceEntity> GetItemAsync(string accountId)
        {
            var query = accountCreditBalanceTable.Select().Where(TableFilter.Partition(accountId).And(TableFilter.RowKey(accountId)));
            return (await accountCreditBalanceTable.ExecuteQueryAsync(query)).FirstOrDefault();
        }

        internal async Task SaveAsync(AccountCreditBalanceEntity accountCreditBalanceEntity)
        {
            await accountCreditBalanceTable.AddOrUpdateAsync(accountCreditBalanceEntity);
        }

        internal async Task DeleteAsync(string accountId)
        {
            // The as cast yields null both when no row exists and when the result is not the
            // concrete entity type; either way nothing is deleted, so deleting an unknown account
            // is a no-op.
            var item = await this.GetItemAsync(accountId) as AccountCreditBalanceEntity;
            if (item != null)
            {
                await accountCreditBalanceTable.DeleteAsync(item);
            }
        }
    }
}

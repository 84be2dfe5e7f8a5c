using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Entities;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Services;
using MELVENIX.One.Compute.StorageLibrary.Table;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    /// <summary>
    /// Class AzureStorageUserService.
    /// Implements the <see cref="MELVENIX.One.Compute.StorageLibrary.Services.IUserStorageService" />
    /// </summary>
    /// <seealso cref="MELVENIX.One.Compute.StorageLibrary.Services.IUserStorageService" />
    public class AzureStorageUserService : IUserStorageService
    {
        /// <summary>
        /// The user table
        /// </summary>
        private readonly AzureStorageTableHelper<UserEntity> userTable;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageUserService"/> class.
        /// </summary>
        /// <param name="storageConnectionString">Storage account connection string.</param>
        public AzureStorageUserService(string storageConnectionString)
        {
            // The table name "User" is fixed here; every instance of this service reads and writes
            // the same table in the given account.
            var accountInfo = new AccountInfo(storageConnectionString);
            userTable = new AzureStorageTableHelper<UserEntity>(TableConstants.UserTable, accountInfo);
        }

        /// <summary>
        /// Gets the user based on the user identifier.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>User.</returns>
        public IUserEntity GetItem(string userId)
        {
            // All users live in partition "1", so a lookup by user id is a point query on that
            // single partition and the row key.
            AzureTableQuery<UserEntity> query = userTable.Select()
                                                         .Where(
                                                             TableFilter.Partition("1")
                                                                        .And(TableFilter.RowKey(userId)));

            // Returns null when no row matches, including when userId names no stored user.
            return userTable.ExecuteQuery(query).FirstOrDefault();
        }

        /// <summary>
        /// Gets the user based on the user identifier asynchronous.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// Task&lt;IUser&gt;.
        /// </returns>
        public async Task<IUserEntity> GetItemAsync(string userId)
        {
            // Same partition "1" and row key lookup as GetItem; keep the two queries in step if
            // the key layout changes.
            AzureTableQuery<UserEntity> query = userTable.Select()
                                                         .Where(
                                                             TableFilter.Partition("1")
                                                                        .And(TableFilter.RowKey(userId)));

            // The query result is awaited in full before FirstOrDefault, so a missing user yields
            // null rather than an exception.
            return (await userTable.ExecuteQueryAsync(query)).FirstOrDefault();
        }

        /// <summary>
        /// Gets the users based on the account identifier.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns>List&lt;IUser&gt;.</returns>
        public IEnumerable<IUserEntity> GetItems(string accountId) => GetEntities(accountId);

        /// <summary>
        /// Saves the asynchronous.
        /// </summary>
        /// <param name="userEntity">The user entity.</param>
        internal async Task SaveAsync(UserEntity userEntity) => await userTable.AddOrUpdateAsync(userEntity);

        /// <summary>
        /// Deletes the asynchronous.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        internal async Task DeleteAsync(string userId)
        {
            // A missing user is not an error: the delete is skipped when the lookup returns null
            // or a type other than UserEntity.
            if (await GetItemAsync(userId) is UserEntity userEntity)
            {
                await userTable.DeleteAsync(userEntity);
            }
        }

        /// <summary>
        /// Gets the entities.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        private IEnumerable<UserEntity> GetEntities(string accountId)
        {
            // AccountId is not a key column, so this filter is not limited to one partition and
            // may scan the whole table.
            AzureTableQuery<UserEntity> query = GetQuery(accountId);
            return userTable.ExecuteQuery(query);
        }

        /// <summary>
        /// Gets the query.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        private AzureTableQuery<UserEntity> GetQuery(string accountId) => userTable.Select()
                                                                                   .Where(TableFilter.Equal("AccountId", accountId));
    }
}

/*
 * Keeps role rows for users in one Azure table built from a connection string, partitioned by the
 * escaped user id. GetItems runs a synchronous partition query; the internal SaveAsync adds or
 * replaces one row, and the internal DeleteAsync reads the user's rows through GetItems and
 * removes them one at a time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Entities;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.Utilities;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Services;
using MELVENIX.One.Compute.StorageLibrary.Table;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.TableServices
{
    /// <inheritdoc cref="IRolesStorageService"/>
    public class AzureStorageRolesService : IRolesStorageService
    {
        private readonly AzureStorageTableHelper<RoleEntity> rolesTable;

        /// <summary>
        /// Initializes new instance of <see cref="AzureStorageRolesService"/>
        /// </summary>
        /// <param name="storageConnectionString">Storage account connection string</param>
        public AzureStorageRolesService(string storageConnectionString)
        {
            var accountInfo = new AccountInfo(storageConnectionString);
            rolesTable = new AzureStorageTableHelper<RoleEntity>(TableConstants.RolesTable, accountInfo);
        }

        /// <inheritdoc />
        public IEnumerable<IRoleEntity> GetItems(string userId)
        {
            return GetEntities(userId);
        }

        internal async Task SaveAsync(RoleEntity roleEntity)
        {
            await rolesTable.AddOrUpdateAsync(roleEntity);
        }

        internal async Task DeleteAsync(string userId)
        {
            // The rows are read synchronously even though this method is async.
            var entities = GetItems(userId);
            if (entities is null)
            {
                return;
            }

            foreach (IRoleEntity roleEntity in entities)
            {
                // DeleteAsync on the table takes RoleEntity, so each item is narrowed back from
                // IRoleEntity; GetEntities yields RoleEntity, so items from it pass this check.
                if (roleEntity is RoleEntity entity)
                {
                    // Each row is deleted in its own call, so a failure part way leaves the
                    // earlier rows deleted and the later ones in place.
                    await rolesTable.DeleteAsync(entity);
                }
            }
        }

        private IEnumerable<RoleEntity> GetEntities(string userId)
        {
            var query = GetQuery(userId);
            return rolesTable.ExecuteQuery(query);
        }

        private AzureTableQuery<RoleEntity> GetQuery(string userId)
        {
            // The user id is escaped before becoming the partition filter, so the query compares
            // against the escaped form of the id.
            var partitionKey = TableKeyUtility.Escape(userId);
            return rolesTable.Select().Where(TableFilter.Partition(partitionKey));
        }
    }
}

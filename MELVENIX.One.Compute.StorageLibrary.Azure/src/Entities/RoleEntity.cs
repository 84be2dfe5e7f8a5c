/*
 * Table row that grants a role to a user. Both keys are escaped, so ids or role names containing
 * '/', '\', '#' or '?' still form valid keys. The raw values are kept in their own columns.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Utilities;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Entities
{
    /// <summary>
    /// A role of a user, partitioned by the escaped user id.
    /// </summary>
    public class RoleEntity : AzureTableEntity, IRoleEntity
    {
        public RoleEntity()
        {
        }

        public RoleEntity(string userId, string roleName)
        {
            PartitionKey = TableKeyUtility.Escape(userId);
            RowKey = TableKeyUtility.Escape(roleName);
            UserId = userId;
            RoleName = roleName;
        }

        public string RoleName { get; set; }

        public string UserId { get; set; }
    }
}

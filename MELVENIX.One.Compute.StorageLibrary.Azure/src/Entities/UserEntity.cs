using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Entities
{
    /// <summary>
    /// A user of an account; all users share partition "1", keyed by user id.
    /// </summary>
    public class UserEntity : AzureTableEntity, IUserEntity
    {
        public UserEntity()
        {
        }

        public UserEntity(string userId, string userName, string accountId)
        {
            PartitionKey = "1";
            RowKey = UserId = userId;
            UserName = userName;
            AccountId = accountId;
        }

        public string UserName { get; set; }

        public string UserId { get; set; }

        public string AccountId { get; set; }
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Account
{
    /// <summary>
    /// A storage account, named by its connection string.
    /// </summary>
    public class AccountInfo
    {
        public AccountInfo(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }
    }
}

using System;
using Azure;
using Azure.Data.Tables;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Entities
{
    /// <summary>
    /// The keys and system values every table entity carries.
    /// </summary>
    public abstract class AzureTableEntity : ITableEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        public ETag ETag { get; set; }
    }
}

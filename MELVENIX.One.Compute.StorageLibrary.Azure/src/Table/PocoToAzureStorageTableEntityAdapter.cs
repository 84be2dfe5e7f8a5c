/*
 * Pairs a wrapped object with the partition key, row key, timestamp and ETag that table storage
 * needs, kept on the adapter rather than on the object. Every constructor ends by setting Poco,
 * and Unwrap hands back that same instance.
 */
using System;
using Azure;
using Azure.Data.Tables;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Table
{
    /// <summary>
    /// Stores a plain object as a table entity; subclasses expose the object's values as the
    /// entity's properties.
    /// </summary>
    public class PocoToAzureStorageTableEntityAdapter<T> : ITableEntity where T : class, new()
    {
        /// <summary>
        /// Starts from a fresh T, so an adapter built without arguments begins with a non-null
        /// object.
        /// </summary>
        public PocoToAzureStorageTableEntityAdapter()
            : this(new T())
        {
        }

        public PocoToAzureStorageTableEntityAdapter(T poco)
        {
            Poco = poco;
        }

        public PocoToAzureStorageTableEntityAdapter(T poco, string partitionKey, string rowKey)
            : this(poco)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        public ETag ETag { get; set; }

        protected T Poco { get; set; }

        public T Unwrap() => Poco;
    }
}

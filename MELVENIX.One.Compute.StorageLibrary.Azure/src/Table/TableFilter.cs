/*
 * Builds OData filter strings for table queries. Values pass through
 * TableClient.CreateQueryFilter, which quotes and escapes them by their type. Property names and
 * operators are inserted as given. And wraps both sides in parentheses, so combined filters keep
 * their grouping.
 */
using System;
using Azure.Data.Tables;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Table
{
    /// <summary>
    /// A table query filter; values are escaped by the SDK's query filter builder.
    /// </summary>
    public class TableFilter
    {
        private TableFilter(string filter)
        {
            Filter = filter;
        }

        public string Filter { get; }

        public static TableFilter Partition(string partitionKey) => new(TableClient.CreateQueryFilter($"PartitionKey eq {partitionKey}"));

        public static TableFilter RowKey(string rowKey) => new(TableClient.CreateQueryFilter($"RowKey eq {rowKey}"));

        /// <summary>
        /// Formatting a lone value yields just its literal; for example, O'Neil becomes 'O''Neil',
        /// ready for Compare.
        /// </summary>
        public static TableFilter Equal(string propertyName, string value) => Compare(propertyName, "eq", TableClient.CreateQueryFilter($"{value}"));

        public static TableFilter Equal(string propertyName, int value) => Compare(propertyName, "eq", TableClient.CreateQueryFilter($"{value}"));

        public static TableFilter NotEqual(string propertyName, int value) => Compare(propertyName, "ne", TableClient.CreateQueryFilter($"{value}"));

        /// <summary>
        /// The DateTime becomes an OData datetime literal, so the comparison is by time rather than
        /// by text.
        /// </summary>
        public static TableFilter LessThan(string propertyName, DateTime value) => Compare(propertyName, "lt", TableClient.CreateQueryFilter($"{value}"));

        public TableFilter And(TableFilter other) => new($"({Filter}) and ({other.Filter})");

        public override string ToString() => Filter;

        private static TableFilter Compare(string propertyName, string comparison, string escapedValue) => new($"{propertyName} {comparison} {escapedValue}");
    }
}

using MELVENIX.One.Compute.StorageLibrary.Table;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Table
{
    /// <summary>
    /// A query on an Azure table; no filter selects every row.
    /// </summary>
    public class AzureTableQuery<T> : IDataTableQuery<T>
    {
        public string Filter { get; private set; }

        public static AzureTableQuery<T> Select() => new();

        public AzureTableQuery<T> Where(TableFilter filter) => Where(filter.Filter);

        /// <summary>
        /// Adds a filter condition, joined with "and" to those given before.
        /// </summary>
        public AzureTableQuery<T> Where(string filterCondition)
        {
            Filter = string.IsNullOrEmpty(Filter) ? filterCondition : $"({Filter}) and ({filterCondition})";
            return this;
        }

        IDataTableQuery<T> IDataTableQuery<T>.Where(string filterCondition) => Where(filterCondition);
    }
}

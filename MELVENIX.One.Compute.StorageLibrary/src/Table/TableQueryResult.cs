namespace MELVENIX.One.Compute.StorageLibrary.Table
{
    using System.Collections.Generic;

    /// <summary>
    /// A generic table query result for a QueryTable.
    /// </summary>
    /// <typeparam name="TData">The generic data class.</typeparam>
    public class TableQueryResult<TData>
    {
        /// <summary>
        /// Gets or sets the Results.
        /// </summary>
        public List<TData> Results { get; set; }

        /// <summary>
        /// Gets or sets the ContinuationToken.
        /// </summary>
        public string ContinuationToken { get; set; }
    }
}

#nullable enable
namespace MELVENIX.One.Compute.StorageLibrary.Table;

/// <summary>Defines a query to the table. The query has a <c>Where</c>-member that defines a filter. When the
/// filter is applied, the value of items are compared against constants using <c>eq</c>, <c>ne</c>,
/// <c>lt</c>, <c>le</c>, <c>gt</c> and <c>ge</c> comparators for equals, not equals, less than, less
/// than or equals, greater than and greater than or equals, respectively. Multiple conditions are combined
/// recursively with <c>and</c> and <c>or</c> operators.</summary>
public interface IDataTableQuery<TData>
{
    /// <summary>
    /// Returns a query so conditions can be chained, as in "PartitionKey eq 'a' and Value gt 3".
    /// </summary>
    IDataTableQuery<TData> Where(string filterCondition);
}

using System.Collections.Generic;

namespace MELVENIX.One.Compute.StorageLibrary.Table;

/// <summary>Represents a simple database table with items of a common type.</summary>
/// <typeparam name="TData">Item type</typeparam>
public interface IDataTable<TData>
{
    /// <summary>
    /// Each method acts on the whole table named by the implementation.
    /// </summary>
    void Add(TData datum);
    void Update(TData datum);
    void Update(IEnumerable<TData> data);
    /// <summary>
    /// Starts an empty query; narrow it with Where before passing it to ExecuteQuery.
    /// </summary>
    IDataTableQuery<TData> Select();
    IEnumerable<TData> ExecuteQuery(IDataTableQuery<TData> query);
    void Delete(TData datum);
    void Delete(IEnumerable<TData> data);
    /// <summary>
    /// Deletes every item in the table.
    /// </summary>
    void Clear();
}

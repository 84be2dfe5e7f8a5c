using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.StorageLibrary.Table;

/// <summary>Provides a set of methods for simple reading and writing of data items as table entities to Table Storage.</summary>
/// <typeparam name="TData">Type of data objects handled by the table helper.</typeparam>
public interface ITableHelper<TData>
{
    /// <summary>Adds (writes) one data object as an entity to its partition in the table. The same row key and
    /// the same partition key cannot be used for two objects.</summary>
    void Add(TData datum);

    /// <summary>
    /// Asynchronous form of Add; the same rule applies that a partition key and row key pair may be
    /// used by only one object.
    /// </summary>
    Task AddAsync(TData datum);

    /// <summary>Adds (writes) items in a list as entities to the table storage.</summary>
    void Add(IEnumerable<TData> data);

    /// <summary>Updates an entity that corresponds to the data item provided. If there is no match, the data gets
    /// added as a new entity to the table storage. Property values of matching entries are updated.</summary>
    void Update(TData datum);

    /// <summary>Updates entities that correspond to the data items provided. If there is no match, the matching
    /// item gets added as a new entry to the table storage. Property values of matching entries are updated.</summary>
    void Update(IEnumerable<TData> data);

    /// <summary>Returns an IQueryable. This appears to be the only (convenient) way to specify a filter to queries.</summary>
    IQueryable<TData> Get();

    /// <summary>Executes a query.</summary>
    /// <param name="query">The query object, has run-time type <c>TableQuery&lt;TData></c></param>
    IEnumerable<TData> ExecuteQuery(IQueryable<TData> query);

    /// <summary>Deletes an entry corresponding to the data item from the table.</summary>
    void Delete(TData datum);
    /// <summary>
    /// Asynchronous form of Delete for a single item.
    /// </summary>
    Task DeleteAsync(TData datum);

    /// <summary>Deletes entries corresponding to the data items from the table.</summary>
    void Delete(IEnumerable<TData> data);

    /// <summary>Deletes all data from the storage.</summary>
    void Clear();
}

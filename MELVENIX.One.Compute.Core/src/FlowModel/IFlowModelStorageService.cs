/*
 * Storage contract for flow-model items keyed by job id and item id. Item and property lists can
 * be narrowed by parent and batch number, which default to null and 0. DeleteItemsAsync removes a
 * job's items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    public interface IFlowModelStorageService<T> where T : class, IFlowModelItem
    {
        T GetItem(string jobId, string workItemId);
        Task<T> GetItemAsync(string jobId, string workItemId);
        IEnumerable<T> GetItems(string jobId, string parentId = null, int batchNumber = 0);
        IEnumerable<FlowModelItemProperties> GetItemProperties(string jobId, string parentId = null, int batchNumber = 0);
        Task SaveItemAsync(T workItem);
        Task SaveItemsAsync(IEnumerable<T> workItems);
        Task DeleteItemsAsync(string jobId);
    }
}

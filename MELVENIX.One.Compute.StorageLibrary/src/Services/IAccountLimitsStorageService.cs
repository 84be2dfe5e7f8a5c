/*
 * Reads one account's limits entity by account id, with a blocking and an asynchronous form.
 */
using System.Threading.Tasks;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Services;

public interface IAccountLimitsStorageService
{
    IAccountLimitsEntity GetItem(string accountId);
    Task<IAccountLimitsEntity> GetItemAsync(string accountId);
}

/*
 * Reads one account's credit balance entity by account id, either blocking or asynchronously.
 */
using System.Threading.Tasks;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Services;

public interface IAccountCreditBalanceStorageService
{
    IAccountCreditBalanceEntity GetItem(string accountId);
    Task<IAccountCreditBalanceEntity> GetItemAsync (string accountId);
}

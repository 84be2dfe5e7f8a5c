/*
 * Reads users: one by user id, blocking or async, or all user entities for an account id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Services;

public interface IUserStorageService
{
    IUserEntity GetItem(string userId);
    Task<IUserEntity> GetItemAsync(string userId);
    IEnumerable<IUserEntity> GetItems(string accountId);
}

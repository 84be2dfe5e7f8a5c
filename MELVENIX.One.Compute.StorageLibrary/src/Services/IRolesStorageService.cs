/*
 * Lists the role entities linked to one user id.
 */
using System.Collections.Generic;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Services;

public interface IRolesStorageService
{
    IEnumerable<IRoleEntity> GetItems(string userId);
}

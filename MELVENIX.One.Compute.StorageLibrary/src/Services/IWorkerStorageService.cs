/*
 * Stores worker entries keyed by job id and worker id with an expiry time. Each operation has
 * blocking and async forms, and DeleteExpired takes no key.
 */
using System;
using System.Threading.Tasks;
using MELVENIX.One.Compute.StorageLibrary.Entities;

namespace MELVENIX.One.Compute.StorageLibrary.Services;

public interface IWorkerStorageService
{
    void Add(string jobId, string workerId, DateTime expiry);
    Task AddAsync(string jobId, string workerId, DateTime expiry);
    IWorkerStorageEntity GetItem(string jobId, string workerId);
    Task<IWorkerStorageEntity> GetItemAsync(string jobId, string workerId);
    void Delete(string jobId, string workerId);
    Task DeleteAsync(string jobId, string workerId);
    void DeleteExpired();
    Task DeleteExpiredAsync();
}

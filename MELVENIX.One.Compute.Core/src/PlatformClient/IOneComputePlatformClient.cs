/*
 * Declares the platform client as four interfaces: the main client, which also schedules jobs, and
 * separate contracts for authentication, SignalR tokens and worker storage. Except for the
 * authenticator's token call, every operation comes as a Task-returning member and a blocking
 * member with matching parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.Core.UserData;

namespace MELVENIX.One.Compute.Core.PlatformClient {

    /// <summary>
    /// Extends IJobSchedulingClient with storage access: container and blob URIs in plain and
    /// ReadOnly forms, each taking an optional days argument, plus per-work-item storage, job
    /// deletion and table management.
    /// </summary>
    public interface IOneComputePlatformClient : IJobSchedulingClient {
        Task<IEnumerable<string>> GetContainersAsync();
        IEnumerable<string> GetContainers();
        Task<Uri> GetContainerUriAsync(string containerName, int? days = null);
        Uri GetContainerUri(string containerName, int? days = null);
        Task<Uri> GetContainerUriReadOnlyAsync(string containerName, int? days = null);
        Uri GetContainerUriReadOnly(string containerName, int? days = null);
        /// <summary>
        /// Blob URIs are requested in bulk: one call takes a container and many blob paths and
        /// returns a collection of URIs.
        /// </summary>
        Task<IEnumerable<Uri>> GetBlobUrisAsync(string containerName, IEnumerable<string> blobPaths, int? days = null);
        IEnumerable<Uri> GetBlobUris(string containerName, IEnumerable<string> blobPaths, int? days = null);
        Task<IEnumerable<Uri>> GetBlobUrisReadOnlyAsync(string containerName, IEnumerable<string> blobPaths, int? days = null);
        IEnumerable<Uri> GetBlobUrisReadOnly(string containerName, IEnumerable<string> blobPaths, int? days = null);
        /// <summary>
        /// Work item storage is addressed by job, work unit and container name, while the storage
        /// info is listed for a whole job and container.
        /// </summary>
        Task<Uri> GetWorkItemStorageContainerUriAsync(string jobId, string workUnitId, string containerName);
        Uri GetWorkItemStorageContainerUri(string jobId, string workUnitId, string containerName);
        Task<IEnumerable<WorkItemStorageInfo>> GetWorkItemStorageInfoAsync(string jobId, string containerName);
        IEnumerable<WorkItemStorageInfo> GetWorkItemStorageInfo(string jobId, string containerName);
        Task DeleteJobAsync(string jobId);
        void DeleteJob(string jobId);
        Task<IEnumerable<TableInfo>> GetTablesAsync();
        IEnumerable<TableInfo> GetTables();
        /// <summary>
        /// A table URI is obtained from TableProperties, whereas a table is deleted by name alone.
        /// </summary>
        Task<Uri> GetTableUriAsync(TableProperties tableProperties);
        Uri GetTableUri(TableProperties tableProperties);
        Task DeleteTableAsync(string tableName);
        void DeleteTable(string tableName);
    }

    /// <summary>
    /// Supplies the platform base URL and an access token. Only an async form is declared for the
    /// token.
    /// </summary>
    public interface IOneComputePlatformClientAuthenticator {
        string OcpBaseUrl { get; }
        Task<string> GetAccessTokenAsync();
    }

    /// <summary>
    /// Issues SignalR tokens for a job and user, separately for workers and for users, each in
    /// async and blocking form.
    /// </summary>
    public interface IOneComputePlatformClientSignalR {
        Task<string> GetSignalRWorkerTokenAsync(string jobId, string userId);
        string GetSignalRWorkerToken(string jobId, string userId);
        Task<string> GetSignalRUserTokenAsync(string jobId, string userId);
        string GetSignalRUserToken(string jobId, string userId);
    }

    /// <summary>
    /// Returns worker storage and worker global storage as strings, each in async and blocking
    /// form.
    /// </summary>
    public interface IOneComputePlatformClientWorker {
        Task<string> GetWorkerStorageAsync();
        string GetWorkerStorage();
        Task<string> GetWorkerGlobalStorageAsync();
        string GetWorkerGlobalStorage();
    }
}

/*
 * Builds the storage-backed services, message sender, work monitor factory and typed message
 * queues used by compute jobs. Most creators take a storage connection string, but the file
 * transfer service is chosen from a WorkUnit.
 */
using MELVENIX.One.Compute.Core.DataTransfer;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.JobProperties;
using MELVENIX.One.Compute.Core.JobStatus;
using MELVENIX.One.Compute.Core.Messages;
using MELVENIX.One.Compute.StorageLibrary.MessageQueue;
using MELVENIX.One.Compute.StorageLibrary.Services;

namespace MELVENIX.One.Compute.StorageLibrary.Factory;

public interface IStorageServiceFactory
{
    IFileTransferService GetFileTransferService(WorkUnit workUnit);
    IFlowModelStorageService<WorkItem> CreateWorkItemStorageService(string storageConnectionString);
    IFlowModelStorageService<Result> CreateResultStorageService(string storageConnectionString);
    IWorkItemStatusService CreateWorkItemStatusService(string? storageConnectionString = null);
    /// <summary>
    /// Only the work item status connection string has a null default; the job status one must be
    /// passed, even if null.
    /// </summary>
    IJobStatusService CreateJobStatusService(string? jobStatusStorageConnectionString, string? workItemStatusStorageConnectionString = null);
    IJobPropertiesService CreateJobPropertiesService(string? globalStorageConnectionString, string? localStorageConnectionString);
    IWorkerStorageService CreateWorkerStorageService(string storageConnectionString);
    IMessageSender<ScheduleWorkMessage> CreateMessageSenderService(string storageConnectionString);
    IDynamicWorkMonitorFactory CreateDynamicWorkMonitorFactory(string storageConnectionString);
    /// <summary>
    /// Both flags default to true when omitted.
    /// </summary>
    IMessageQueue<T> CreateMessageQueue<T>(string messageQueue, bool createIfNotExists = true, bool willReceiveMessages = true) where T : class;
    void DeleteMessageQueue(string messageQueue);
}

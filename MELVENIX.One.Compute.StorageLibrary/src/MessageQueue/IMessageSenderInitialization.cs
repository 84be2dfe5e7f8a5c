/*
 * Supplies a sender with a storage factory and a job id after construction.
 */
using MELVENIX.One.Compute.StorageLibrary.Factory;

namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue;

public interface IMessageSenderInitialization
{
    void SetStorageService(IStorageServiceFactory storageServiceFactory);
    void SetJobId(string jobId);
}

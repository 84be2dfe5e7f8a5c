// Copies a folder through a blob container and records a two-unit job's status in table storage.
// Usage: OneComputeStorageConnectionString=<connection string> dotnet run --project example -- <from folder> <to folder>
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.JobStatus;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.FileTransfer;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableServices;
using MELVENIX.One.Compute.StorageLibrary.ConnectionResolver;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: MELVENIX.One.Compute.Example <folder to upload> <folder to download into>");
    return 1;
}
var connectionString = new StorageConnectionStringResolver().ResolveStorageConnectionString();
if (string.IsNullOrEmpty(connectionString))
{
    Console.Error.WriteLine("Set OneComputeStorageConnectionString, e.g. to UseDevelopmentStorage=true for Azurite.");
    return 1;
}

// The transfer service takes a container URL; an account SAS on it gives the v11 SDK its access.
var blobService = new BlobServiceClient(connectionString);
var container = blobService.GetBlobContainerClient("example-" + Guid.NewGuid().ToString("N"));
container.Create();
var sas = blobService.GenerateAccountSasUri(AccountSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1), AccountSasResourceTypes.All).Query;
var blobFolder = new BlobDirectorySpecification { ContainerUrl = container.Uri + sas, Directory = "files" };

var transfer = new BlobStorageFileTransferService(logToConsole: false);
await transfer.UploadFilesAsync([new FileTransferSpecification { SourceSpecification = new FileSystemDirectorySpecification { Directory = args[0] }, DestinationSpecification = blobFolder }]);
var download = await transfer.DownloadFilesAsync([new FileTransferSpecification { SourceSpecification = blobFolder, DestinationSpecification = new FileSystemDirectorySpecification { Directory = args[1] } }]);
foreach (var result in download) Console.WriteLine($"{result.TransferStatus}: {result.Message}");

// A job whose work is a flow graph of two units, the second depending on the first.
var account = new AccountInfo(connectionString);
var statusService = new AzureStorageStatusService(account, account);
var graph = new FlowGraph(new WorkUnit { Id = "first" }, new WorkUnit { Id = "second", Dependencies = ["first"] });
var job = new Job { UserId = "example-user", Name = "example", Work = graph };
((IJobStatusPublisher)statusService).HandleJobCreatedEvent(job);
statusService.UpdateWorkItemStatus(job.JobId, "first", graph.Id, WorkStatus.Completed, 1.0);

Console.WriteLine($"Job {job.JobId} work items:");
foreach (var item in statusService.GetJobItemInfo(job.JobId))
{
    Console.WriteLine($"  {item.Id,-36} {item.Status}");
}
return 0;

/*
 * Moves files between the local file system and Azure Blob Storage containers with the
 * DataMovement TransferManager. An upload matches glob patterns against a local directory and
 * uploads each matched file in parallel, and each file has its own retry loops. A download fetches
 * a whole blob directory recursively through a filtering callback, then retries the failed files
 * one at a time. The transfer-context callbacks and the retry loops talk through two instance-wide
 * concurrent dictionaries: failure callbacks fill FailedFileTransfers, validation failures go
 * straight to SingleFileTransfersToRetry, and the loops move and drain entries between them.
 * Public events are raised through the SynchronizationContext captured when the instance is built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.DataTransfer;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.Core.Utilities;
using MELVENIX.One.Compute.StorageLibrary.Logging;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.DataMovement;
using Microsoft.Azure.Storage.RetryPolicies;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.FileTransfer;

/// <summary>
/// Exported through System.Composition under the IFileTransferService contract.
/// </summary>
[Export(typeof(IFileTransferService))]
public class BlobStorageFileTransferService : IFileTransferService
{
    /// <summary>
    /// When true, Log writes each line to the console as well as to Trace; both public constructors
    /// end up with true unless the bool overload passes false.
    /// </summary>
    private readonly bool logToConsole;
    /// <summary>
    /// Captured once at construction; when set, every public event is marshalled to it with Send,
    /// otherwise handlers run on the thread that raised the DataMovement callback.
    /// </summary>
    private readonly SynchronizationContext? syncContext;
    /// <summary>
    /// Both public constructors supply a FileTransferValidator; if this were null,
    /// IsUploadedFileValid and IsDownloadedFileValid would return false and every finished transfer
    /// would be queued for retry.
    /// </summary>
    private readonly IFileTransferValidator? fileTransferValidator;

    /// <summary>
    /// Runs through the internal constructor, so the current SynchronizationContext is captured and
    /// logToConsole starts as true.
    /// </summary>
    public BlobStorageFileTransferService()
        : this(fileTransferValidator: new FileTransferValidator())
    {
    }

    /// <summary>
    /// this() runs first and sets logToConsole to true, so the assignment below replaces that value
    /// with the caller's choice.
    /// </summary>
    public BlobStorageFileTransferService(bool logToConsole)
        : this()
    {
        this.logToConsole = logToConsole;
    }

    /// <summary>
    /// Receives the source and destination, a local path string or a CloudBlockBlob depending on
    /// direction; the default overwrites everything, and a null value is also treated as overwrite
    /// by every callback that reads it.
    /// </summary>
    public Func<object, object, bool> ShouldOverwrite { get; set; } = (_, _)
        => true;

    /// <summary>
    /// On upload it gets (local path, CloudBlockBlob) before any transfer starts; on download it is
    /// consulted only for CloudBlockBlob sources and, when patterns are given, only after they
    /// match; null means transfer.
    /// </summary>
    public Func<object, object, bool> ShouldTransfer { get; set; } = (_, _)
        => true;

    /// <summary>
    /// Bounds every transfer-level loop, both the exception retries within an attempt and the
    /// number of retry rounds, for uploads and downloads alike; with 40, one upload can call
    /// UploadAsync up to 40 + 40 × 40 = 1640 times.
    /// </summary>
    public int MaxNumberOfUploadRetries { get; set; } = 40;

    /// <summary>
    /// Number of retries given to the storage client's ExponentialRetry policy, which acts per
    /// request beneath the transfer-level loops.
    /// </summary>
    public int MaxNumberOfRequestRetries { get; set; } = 40;

    /// <summary>
    /// Used twice: as the ExponentialRetry base interval and as the fixed pause in
    /// WaitBeforeRetryTransferAsync between transfer-level retries.
    /// </summary>
    public int InitialRequestRetryIntervalSeconds { get; set; } = 5;
    
    /// <summary>
    /// Multiplied by Environment.ProcessorCount to get the value passed to AsyncParallel.ForAsync;
    /// with 8 cores and the default 2 that is 16.
    /// </summary>
    public int NumberOfUploadTasksPerCore { get; set; } = 2;

    /// <summary>
    /// Keyed by the local path (source on upload, destination on download) with the blob as value.
    /// Validation-failure callbacks and the retry loops add entries; loops remove them when a retry
    /// starts or the file finally fails. It is shared by all transfers of this instance, and each
    /// upload only touches its own key.
    /// </summary>
    private ConcurrentDictionary<string, CloudBlockBlob> SingleFileTransfersToRetry { get; } = new();

    /// <summary>
    /// Written only by the failure callbacks, with the same keying as SingleFileTransfersToRetry;
    /// the retry loops read and remove entries after each attempt.
    /// </summary>
    private ConcurrentDictionary<string, CloudBlockBlob> FailedFileTransfers { get; } = new();

    /// <summary>
    /// SynchronizationContext.Current is read here, so the thread that creates the instance decides
    /// where events are later raised.
    /// </summary>
    internal BlobStorageFileTransferService(IFileTransferValidator fileTransferValidator, bool logToConsole = true)
    {
        syncContext = SynchronizationContext.Current;

        this.fileTransferValidator = fileTransferValidator;
        this.logToConsole = logToConsole;
    }

    /// <summary>
    /// Raised only after a transfer also passes validation; a file that fails validation raises
    /// nothing until a retry succeeds.
    /// </summary>
    public event EventHandler<DataTransferEventArgs>? FileTransferred;

    /// <summary>
    /// Raised whenever DataMovement reports a skipped file through FileSkippedCallback.
    /// </summary>
    public event EventHandler<DataTransferEventArgs>? FileSkipped;

    /// <summary>
    /// Raised once per file only after all retry rounds are used up, not on each failed attempt.
    /// </summary>
    public event EventHandler<DataTransferEventArgs>? FileFailed;

    /// <summary>
    /// Processes the specifications one after another; invalid ones are skipped with a trace and
    /// add no result. A valid spec adds one result slot per matched file, so the returned list is
    /// flat across specs.
    /// </summary>
    public async Task<IEnumerable<FileTransferResult>> UploadFilesAsync(
        IEnumerable<FileTransferSpecification> fileTransferSpecifications)
    {
        var uploadResults = new List<FileTransferResult>();

        // Copies the input only when it is not already an array.
        FileTransferSpecification[] fileTransferSpecificationsArray =
            fileTransferSpecifications as FileTransferSpecification[] ??
            fileTransferSpecifications.ToArray(); // Optimization: Don't retrieve IEnumerable twice.

        Log($"Starting file upload (using '{nameof(FileTransferSpecification)}')... (#transfer spec.: {fileTransferSpecificationsArray.Length})");

        foreach (FileTransferSpecification transferSpec in fileTransferSpecificationsArray)
        {
            // Upload needs a local source and a blob destination; any other pairing is left for
            // other services and skipped.
            if (transferSpec.SourceSpecification is not FileSystemDirectorySpecification fileSystemSourceSpecification)
            {
                Trace.TraceWarning("Source must be a FileSystemDirectorySpecification");
                continue;
            }

            if (transferSpec.DestinationSpecification is not BlobDirectorySpecification blobDestinationSpecification)
            {
                Trace.TraceWarning("Destination must be a BlobDirectorySpecification");
                continue;
            }

            // A spec without a container URL is skipped with an error trace instead of failing the
            // whole call.
            if (string.IsNullOrEmpty(blobDestinationSpecification.ContainerUrl))
            {
                Trace.TraceError("Destination does not have a container URL set");
                continue;
            }

            Log("Upload transfer spec.: " + transferSpec);

            // The retry policy and the two-hour limits are set on this container's service client
            // and apply to requests made through it.
            var blobContainerRef = new CloudBlobContainer(new Uri(blobDestinationSpecification.ContainerUrl));
            blobContainerRef.ServiceClient.DefaultRequestOptions.RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(InitialRequestRetryIntervalSeconds), MaxNumberOfRequestRetries);
            blobContainerRef.ServiceClient.DefaultRequestOptions.MaximumExecutionTime = TimeSpan.FromHours(2);
            blobContainerRef.ServiceClient.DefaultRequestOptions.ServerTimeout = TimeSpan.FromHours(2);

            // A null or empty normalized directory becomes an empty prefix.
            string? relativeDestinationFolder = blobDestinationSpecification.GetNormalizedDirectory();
            string destinationFolder =
                string.IsNullOrEmpty(relativeDestinationFolder) ? string.Empty : relativeDestinationFolder;

            // Blob names are built by plain concatenation, so the folder must end with '/'; an
            // empty folder stays empty, so the blobs go to the container's top level.
            if (destinationFolder.Length > 0 && !destinationFolder.EndsWith("/"))
            {
                // Example: "out" becomes "out/", so the match "sub/a.txt" becomes blob
                // "out/sub/a.txt".
                destinationFolder += '/';
            }

            // Case-insensitive, so "*.TXT" also matches "a.txt".
            var includesExcludes = new Matcher(StringComparison.OrdinalIgnoreCase);
            // The patterns are copied into a new list, so the default below is added without
            // touching the spec.
            var includePatterns = transferSpec.SelectedFiles?.ToList() ?? new List<string>();
            if (includePatterns.Count == 0)
            {
                includePatterns.Add("**/*"); // Default to all files
            }

            includesExcludes.AddIncludePatterns(includePatterns);
            // Exclusions are added only when at least one is given.
            if (transferSpec.ExcludedFiles is {Length: > 0})
            {
                includesExcludes.AddExcludePatterns(transferSpec.ExcludedFiles);
            }

            // A null or empty source directory falls back to the process's current directory.
            string source = fileSystemSourceSpecification.GetNormalizedDirectory()
                            ?? Environment.CurrentDirectory;
            string rootDirectory =
                string.IsNullOrEmpty(source) ? Environment.CurrentDirectory : source;

            // Match paths come back relative to rootDirectory, so the same relative path is used
            // for both the local file and the blob name.
            PatternMatchingResult matchResult =
                includesExcludes.Execute(new DirectoryInfoWrapper(new DirectoryInfo(rootDirectory)));

            // A spec whose patterns match nothing adds no results.
            if (matchResult.HasMatches)
            {
                // Index i of this list and of blobNames refer to the same match, which
                // UploadFilesInParallel relies on.
                var localPathsToUpload =
                    matchResult.Files.Select(m =>
                        FileHelper.MakeDirectorySeparatorsConsistent(Path.Combine(rootDirectory, m.Path))).ToList();
                // Blob names are the destination prefix plus the relative match path, joined
                // without a separator because destinationFolder already ends with '/'.
                var blobNames = matchResult.Files.Select(m => destinationFolder + m.Path).ToList();

                IEnumerable<FileTransferResult> results =
                    await UploadFilesInParallel(blobContainerRef, localPathsToUpload, blobNames);
                uploadResults.AddRange(results);
            }
        }

        Log("Finished file upload.");

        return uploadResults;
    }

    /// <summary>
    /// Unlike upload, each valid spec yields exactly one directory-level result, whether Completed
    /// or Faulted.
    /// </summary>
    public async Task<IEnumerable<FileTransferResult>> DownloadFilesAsync(
        IEnumerable<FileTransferSpecification> fileTransferSpecifications)
    {
        var downloadResults = new List<FileTransferResult>();

        FileTransferSpecification[] fileTransferSpecificationsArray =
            fileTransferSpecifications as FileTransferSpecification[] ??
            fileTransferSpecifications.ToArray(); // Optimization: Don't retrieve IEnumerable twice.

        Log($"Starting file download... (#transfer spec.: {fileTransferSpecificationsArray.Length})");

        foreach (FileTransferSpecification transferSpec in fileTransferSpecificationsArray)
        {
            // Download needs a blob source and a local destination; other pairings are skipped and
            // add no result.
            if (transferSpec.SourceSpecification is not BlobDirectorySpecification blobSourceSpecification)
            {
                Trace.TraceWarning("Source must be a BlobDirectorySpecification");
                continue;
            }

            if (transferSpec.DestinationSpecification is not FileSystemDirectorySpecification fileSystemDestinationSpecification)
            {
                Trace.TraceWarning("Destination must be a FileSystemDirectorySpecification");
                continue;
            }

            Log($"Download transfer spec.: {transferSpec}");

            // The directory reference comes from the normalized directory of the source spec, and
            // everything below it is downloaded recursively.
            var blobContainerRef = new CloudBlobContainer(new Uri(blobSourceSpecification.ContainerUrl));
            CloudBlobDirectory blobDirectoryRef =
                blobContainerRef.GetDirectoryReference(blobSourceSpecification.GetNormalizedDirectory());

            // These options are set on the container's service client before the directory
            // reference is used for any request.
            BlobRequestOptions defaultRequestOptions = blobContainerRef.ServiceClient.DefaultRequestOptions;
            defaultRequestOptions.RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(InitialRequestRetryIntervalSeconds), MaxNumberOfRequestRetries);
            defaultRequestOptions.MaximumExecutionTime = TimeSpan.FromHours(2);
            defaultRequestOptions.ServerTimeout = TimeSpan.FromHours(2);

            // A null or empty destination means the current directory; a relative one is resolved
            // against it below.
            string? destDirectory = fileSystemDestinationSpecification.GetNormalizedDirectory();
            string destDirectoryNormalized =
                string.IsNullOrEmpty(destDirectory) ? Environment.CurrentDirectory : destDirectory;

            if (!Path.IsPathRooted(destDirectoryNormalized))
            {
                destDirectoryNormalized = Path.Combine(Environment.CurrentDirectory, destDirectoryNormalized);
            }

            // The target directory is created before the download, including missing parent
            // directories.
            if (!Directory.Exists(destDirectoryNormalized))
            {
                Directory.CreateDirectory(destDirectoryNormalized);
            }

            // Specs are downloaded sequentially; the include and exclude patterns are passed
            // through unchanged.
            FileTransferResult downloadResult =
                await DownloadFromBlobDirectoryAsync(blobDirectoryRef, destDirectoryNormalized,
                    transferSpec.SelectedFiles,
                    transferSpec.ExcludedFiles);
            downloadResults.Add(downloadResult);
        }

        Log("Finished file download.");

        return downloadResults;
    }

    /// <summary>
    /// Copies source, destination, times and exception into the public event-argument type.
    /// </summary>
    private static DataTransferEventArgs ToDataTransferEventArgs(TransferEventArgs e)
        => new(e.Source, e.Destination, e.StartTime, e.EndTime, e.Exception);

    private static string GetLogPrefix()
        => LogHelper.GetLogPrefix($"[OC] {nameof(BlobStorageFileTransferService)}");

    /// <summary>
    /// Works for both directions because each side may be a path string or a CloudBlockBlob; a
    /// transfer lasting 1.5 s shows as "[1500 msec]".
    /// </summary>
    private static string GetFileTransferFromToLogMessagePart(TransferEventArgs e)
    {
        TimeSpan transferTimeSpan = e.EndTime - e.StartTime;

        return $"'{e.Source as string ?? (e.Source as CloudBlockBlob)?.Uri.AbsolutePath}' -> '{(e.Destination as CloudBlockBlob)?.Uri.AbsolutePath ?? e.Destination as string}' [{transferTimeSpan.TotalMilliseconds:F0} msec]";
    }

    /// <summary>
    /// Every line goes to Trace at information level, prefixed with the service name; console
    /// output depends on logToConsole.
    /// </summary>
    private void Log(object message)
    {
        string logLine = $"{GetLogPrefix()}{message}";

        Trace.TraceInformation(logLine);
        if (this.logToConsole)
        {
            Console.WriteLine(logLine);
        }
    }

    /// <summary>
    /// Downloads the directory in one resumable DataMovement call, moves failures into a retry
    /// queue, then retries the queued files one at a time over several rounds. It returns Completed
    /// once the queue empties and Faulted after all rounds or if every directory attempt threw.
    /// </summary>
    private async Task<FileTransferResult> DownloadFromBlobDirectoryAsync(CloudBlobDirectory blobDirectoryRef,
        string destinationDirectory, string[]? includedFiles, string[]? excludedFiles)
    {
        Matcher? matcher = null;
        if (includedFiles != null || excludedFiles != null)
        {
            matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
            if (includedFiles != null && includedFiles.Any())
            {
                matcher.AddIncludePatterns(includedFiles);
            }
            else
            {
                matcher.AddInclude("**/*"); // Default to all files, as on upload
            }

            if (excludedFiles != null && excludedFiles.Length > 0)
            {
                matcher.AddExcludePatterns(excludedFiles);
            }
        }

        // blob.Name is the full name within the container, so the patterns are matched against it
        // including the directory prefix, not against a path relative to the directory.
        async Task<bool> ShouldTransferAsync(object source, object destination)
        {
            if (source is not CloudBlockBlob blob)
            {
                return true;
            }

            if (matcher?.Match(blob.Name).HasMatches == true)
            {
                return ShouldTransfer == null || ShouldTransfer(source, destination);
            }

            return false;
        }

        // Used only when there is no matcher but a ShouldTransfer delegate exists; non-blob
        // sources always pass.
        async Task<bool> ShouldTransferWithoutMatcherAsync(object source, object destination)
            => source is not CloudBlockBlob || ShouldTransfer(source, destination);

        async Task<bool> ShouldOverwriteAsync(object source, object destination)
            => ShouldOverwrite == null || ShouldOverwrite(source, destination);

        // Each context is built from a checkpoint so a retry resumes where the failed attempt
        // stopped; the empty progress handler discards progress reports.
        DirectoryTransferContext CreateDownloadContext(TransferCheckpoint lastCheckPoint)
        {
            var downloadDirContext = new DirectoryTransferContext(lastCheckPoint)
            {
                ProgressHandler = new Progress<TransferStatus>(_ => { })
            };
            downloadDirContext.FileFailed += FileFailedDownloadCallback;
            downloadDirContext.FileSkipped += FileSkippedCallback;
            downloadDirContext.FileTransferred += FileDownloadedCallback;
            // Without a should-transfer callback the context downloads every blob under the
            // directory.
            if (matcher != null)
            {
                downloadDirContext.ShouldTransferCallbackAsync = ShouldTransferAsync;
            }
            else if (ShouldTransfer != null)
            {
              downloadDirContext.ShouldTransferCallbackAsync = ShouldTransferWithoutMatcherAsync;  
            }

            downloadDirContext.ShouldOverwriteCallbackAsync = ShouldOverwriteAsync;
            return downloadDirContext;
        }

        // No should-transfer callback here: a queued file has already passed the filters, so it is
        // always downloaded again.
        SingleTransferContext CreateSingleDownloadContext(TransferCheckpoint lastCheckPoint)
        {
            var singleDownloadContext = new SingleTransferContext(lastCheckPoint)
            {
                ProgressHandler = new Progress<TransferStatus>(_ => { })
            };
            singleDownloadContext.FileFailed += FileFailedDownloadCallback;
            singleDownloadContext.FileSkipped += FileSkippedCallback;
            singleDownloadContext.FileTransferred += FileDownloadedCallback;
            singleDownloadContext.ShouldOverwriteCallbackAsync = ShouldOverwriteAsync;
            return singleDownloadContext;
        }

        // A null checkpoint starts a fresh transfer.
        var directoryTransferContext = CreateDownloadContext(null);

        TransferStatus? transferStatus = null;
        // Retries the whole directory only when the call throws; a normal return ends the loop
        // even if individual files failed through callbacks.
        for (var downloadTry = 1; downloadTry <= MaxNumberOfUploadRetries; downloadTry++)
        {
            // Cleared before each attempt so that only the failures of the last attempt are queued
            // below; validation failures go straight to SingleFileTransfersToRetry and are not
            // cleared.
            FailedFileTransfers.Clear();

            try
            {
                if (downloadTry > 1)
                {
                    Log(
                        $"Download (re-)try #{downloadTry} of {MaxNumberOfUploadRetries} for directory '{blobDirectoryRef}'.");
                }

                transferStatus = await TransferManager.DownloadDirectoryAsync(blobDirectoryRef, destinationDirectory,
                    new DownloadDirectoryOptions { Delimiter = '/', Recursive = true, DisableContentMD5Validation = true },
                    directoryTransferContext);
                break;
            }
            catch (Exception e)
            {
                Log(e);
                // The new context reuses the failed one's LastCheckpoint, so files already
                // finished are not downloaded again.
                directoryTransferContext = CreateDownloadContext(directoryTransferContext.LastCheckpoint);
                await WaitBeforeRetryTransferAsync();
            }
        }

        if (!FailedFileTransfers.IsEmpty)
        {
            // Some transfer failed - queue up for next process round to retry
            Log($"Failed to download {FailedFileTransfers.Count} files on first attempt, will retry...");
            // Each failed file is queued under its local destination path, replacing any entry
            // already queued under that path.
            foreach (KeyValuePair<string, CloudBlockBlob> failedTransfer in FailedFileTransfers)
            {
                string destPath = failedTransfer.Key;
                CloudBlockBlob sourceBlob = failedTransfer.Value;
                SingleFileTransfersToRetry[destPath] = sourceBlob;
            }

            FailedFileTransfers.Clear();
        }

        // Also empty when no file failed or was rejected by validation in any attempt.
        if (SingleFileTransfersToRetry.IsEmpty)
        {
            return GetCompleteFileTransferResult();
        }

        // If we get here then some downloads failed the first time and we will now try again - trying single file downloads instead which will let us identify individual files that fails + an exception for each of them (at least in principle).
        for (int singleTransferTry = 1;
             singleTransferTry <= MaxNumberOfUploadRetries;
             singleTransferTry++)
        {
            // Walks from the last index downwards and re-reads Keys each time, because entries are
            // removed and may be re-added while the loop runs.
            for (int fileToRetryIndex = SingleFileTransfersToRetry.Count - 1;
                 fileToRetryIndex >= 0;
                 fileToRetryIndex--)
            {
                // Each file gets a fresh context, so a round never resumes from another file's
                // checkpoint.
                var transferContext = CreateSingleDownloadContext(null);
                string destPath = SingleFileTransfersToRetry.Keys.ElementAt(fileToRetryIndex);
                CloudBlockBlob sourceBlob = SingleFileTransfersToRetry[destPath];

                Log(
                    $"Download retry #{singleTransferTry} of {MaxNumberOfUploadRetries} for single file '{sourceBlob.Uri.AbsolutePath}'");

                for (int retrySingleIndex = 1; retrySingleIndex <= MaxNumberOfUploadRetries; retrySingleIndex++)
                {
                    try
                    {
                        if (retrySingleIndex > 1)
                        {
                            Log(
                                $"Download retry #{singleTransferTry}-{retrySingleIndex} of {MaxNumberOfUploadRetries} for single file '{sourceBlob.Uri.AbsolutePath}', due to exception during the download retry.");
                        }

                        // The entry is removed before the download; if the download or validation
                        // fails again, it is put back under the same key after the tries.
                        SingleFileTransfersToRetry.TryRemove(destPath, out _);

                        // Null options use DataMovement defaults; a download that finishes but
                        // fails validation re-queues itself in FileDownloadedCallback.
                        await TransferManager.DownloadAsync(sourceBlob, destPath, null,
                            transferContext);

                        break;
                    }
                    catch (Exception e)
                    {
                        Log(e);
                        // Retries within one round resume from the failed context's checkpoint.
                        transferContext = CreateSingleDownloadContext(transferContext.LastCheckpoint);
                        await WaitBeforeRetryTransferAsync();
                    }
                }

                // A failure reported through the callback rather than an exception puts the file
                // back for the next round.
                if (FailedFileTransfers.TryRemove(destPath, out sourceBlob))
                {
                    SingleFileTransfersToRetry[destPath] = sourceBlob;
                }

                // Returns as soon as the queue is empty, without finishing the remaining rounds.
                if (SingleFileTransfersToRetry.IsEmpty)
                {
                    return GetCompleteFileTransferResult();
                }
            }
        }

        // Anything still queued has used up every round; each such file is reported once through
        // FileFailed and taken off the queue, so later transfers of this instance do not retry it.
        foreach (KeyValuePair<string, CloudBlockBlob> failedFile in SingleFileTransfersToRetry)
        {
            string destPath = failedFile.Key;
            CloudBlockBlob sourceBlob = failedFile.Value;
            // ConcurrentDictionary allows removing entries while it is being enumerated.
            SingleFileTransfersToRetry.TryRemove(destPath, out _);

            Log(
                $"Failed to download single file '{sourceBlob.Uri.AbsolutePath}' -> '{destPath}' after {MaxNumberOfUploadRetries} tries.");
            // These event args carry only source and destination, so the FileFailed handler gets
            // no exception or timing.
            var failedEventArgs = new TransferEventArgs(sourceBlob, destPath);
            InvokeThreadSafeEvent(null, failedEventArgs, FileFailed);
        }

        // A Faulted result for the whole directory, even if only one file failed.
        return GetFileTransferFileFailedResult();

        // The file count comes from the directory pass only; files that succeeded only on a retry
        // are not added to it.
        FileTransferResult GetCompleteFileTransferResult()
        {
            string directoryAbsolutePath = blobDirectoryRef.Uri.AbsolutePath;

            // transferStatus stays null when every directory attempt threw; the directory then failed.
            if (transferStatus == null)
            {
                return GetFileTransferFileFailedResult();
            }

            return new FileTransferResult(directoryAbsolutePath,
                $"{GetLogPrefix()}BLOB directory '{directoryAbsolutePath}' transferred. {transferStatus!.NumberOfFilesTransferred} files transferred.",
                WorkStatus.Completed);
        }

        FileTransferResult GetFileTransferFileFailedResult()
        {
            string directoryAbsolutePath = blobDirectoryRef.Uri.AbsolutePath;

            return new FileTransferResult(directoryAbsolutePath,
                $"{GetLogPrefix()}BLOB directory '{directoryAbsolutePath}' failed to transfer after {MaxNumberOfUploadRetries} retries.",
                WorkStatus.Faulted);
        }
    }

    /// <summary>
    /// TransferManager.Configurations is static, so setting ParallelOperations to ProcessorCount ×
    /// 8 applies to every transfer in the process, not just this call.
    /// </summary>
    private async Task<IEnumerable<FileTransferResult>> UploadFilesInParallel(CloudBlobContainer blobContainer,
        IReadOnlyList<string> files, IReadOnlyList<string> blobNames)
    {
        TransferManager.Configurations.ParallelOperations = Environment.ProcessorCount * 8;
        // Results are stored by index, so their order follows the input lists regardless of which
        // upload finishes first.
        var fileTransferResults = new FileTransferResult[files.Count];
        await AsyncParallel.ForAsync(0, files.Count, async i =>
            {
                CloudBlockBlob blob = blobContainer.GetBlockBlobReference(blobNames[i]);
                // A file that ShouldTransfer rejects gets no result written and no event.
                if (ShouldTransfer != null && !ShouldTransfer(files[i], blob))
                {
                    return;
                }

                // Options are set on each blob's service client just before its upload.
                blob.ServiceClient.DefaultRequestOptions.ServerTimeout = TimeSpan.FromHours(2);
                blob.ServiceClient.DefaultRequestOptions.MaximumExecutionTime = TimeSpan.FromHours(2);
                blob.ServiceClient.DefaultRequestOptions.RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(InitialRequestRetryIntervalSeconds), MaxNumberOfRequestRetries);
                fileTransferResults[i] = await UploadFileAsync(files[i], blob);
            },
            Environment.ProcessorCount * NumberOfUploadTasksPerCore);

        return fileTransferResults;
    }

    /// <summary>
    /// Uploads one file with the same pattern as the download: one loop retried on exceptions, then
    /// up to MaxNumberOfUploadRetries rounds while the file stays queued by a failure or validation
    /// callback. It returns Completed or Faulted for this file only.
    /// </summary>
    private async Task<FileTransferResult> UploadFileAsync(string filePath, CloudBlockBlob blob)
    {
        // Each context is wired to the upload callbacks; a null checkpoint starts fresh, and a
        // non-null one resumes.
        SingleTransferContext CreateTransferContext(TransferCheckpoint lastCheckPoint)
        {
            var transferContext = new SingleTransferContext(lastCheckPoint)
            {
                ProgressHandler = new Progress<TransferStatus>(_ => { })
            };
            transferContext.FileFailed += FileFailedUploadCallback;
            transferContext.FileSkipped += FileSkippedCallback;
            transferContext.FileTransferred += FileUploadedCallback;

            // A null ShouldOverwrite delegate means overwrite, as on download.
            transferContext.ShouldOverwriteCallbackAsync =
                async (source, destination) => ShouldOverwrite == null || ShouldOverwrite(source, destination);

            return transferContext;
        }

        async Task UploadContentAsync(CloudBlockBlob cloudBlockBlob, SingleTransferContext transferContext)
            => await TransferManager.UploadAsync(filePath, cloudBlockBlob, null, transferContext);

        SingleTransferContext transferContext = CreateTransferContext(null);

        // FileInfo.Length throws if the file is missing, before any transfer try; the "#,###"
        // format shows 1234567 as "1,234,567".
        long contentSize = new FileInfo(filePath).Length;
        Log($"Uploading '{filePath}' ({contentSize:#,###} bytes) -> '{blob.Uri.AbsolutePath}'");

        // Only exceptions cause another try; a failure reported through the callback ends this
        // loop and is handled below.
        for (var uploadTry = 1; uploadTry <= MaxNumberOfUploadRetries; uploadTry++)
        {
            try
            {
                if (uploadTry > 1)
                {
                    Log($"Upload (re-)try #{uploadTry} of {MaxNumberOfUploadRetries} for file '{filePath}'.");
                }

                await UploadContentAsync(blob, transferContext);
                break;
            }
            catch (Exception e)
            {
                Log(e);
                transferContext = CreateTransferContext(transferContext.LastCheckpoint);
                await WaitBeforeRetryTransferAsync();
            }
        }

        // The blob stored by the failure callback replaces the local variable and is moved into
        // the retry queue.
        if (FailedFileTransfers.TryRemove(filePath, out blob))
        {
            // Transfer failed - queue up for next process round to retry
            Log("Failed to upload '" + filePath + "' on first attempt, will retry...");
            SingleFileTransfersToRetry[filePath] = blob;
        }

        // Still absent here when there was neither a failure callback nor a validation rejection,
        // so the upload counts as done.
        if (!SingleFileTransfersToRetry.ContainsKey(filePath))
        {
            return GetCompleteFileTransferResult();
        }

        // If we get here then the upload failed the first time and we will now try again.
        for (int singleTransferTry = 1;
             singleTransferTry <= MaxNumberOfUploadRetries;
             singleTransferTry++)
        {
            // Removing the entry first means only a new failure or validation rejection during
            // this round puts it back.
            if (SingleFileTransfersToRetry.TryRemove(filePath, out blob))
            {
                // Every round starts a fresh upload rather than resuming the previous round's
                // checkpoint.
                transferContext = CreateTransferContext(null);
                Log(
                    $"Upload retry #{singleTransferTry} of {MaxNumberOfUploadRetries} for single file '{filePath}'");

                for (int retrySingleIndex = 1;
                     retrySingleIndex <= MaxNumberOfUploadRetries;
                     retrySingleIndex++)
                {
                    try
                    {
                        if (retrySingleIndex > 1)
                        {
                            Log(
                                $"Upload retry #{singleTransferTry}-{retrySingleIndex} of {MaxNumberOfUploadRetries} for single file '{filePath}', due to exception during the upload retry.");
                        }

                        await UploadContentAsync(blob, transferContext);

                        break;
                    }
                    catch (Exception e)
                    {
                        Log(e);
                        // Tries within a round resume from the failed context's checkpoint.
                        transferContext = CreateTransferContext(transferContext.LastCheckpoint);
                        await WaitBeforeRetryTransferAsync();
                    }
                }

                // A failure reported through the callback re-queues the file for the next round.
                if (FailedFileTransfers.TryRemove(filePath, out blob))
                {
                    SingleFileTransfersToRetry[filePath] = blob;
                }

                if (!SingleFileTransfersToRetry.ContainsKey(filePath))
                {
                    return GetCompleteFileTransferResult();
                }
            }
        }


        // Removes the file so the instance-wide queue does not carry it into later uploads, then
        // reports it once through FileFailed.
        if (SingleFileTransfersToRetry.TryRemove(filePath, out blob))
        {
            Log(
                $"Failed to upload single file '{filePath}' -> '{blob.Uri.AbsolutePath}' after {MaxNumberOfUploadRetries} tries.");
            var failedEventArgs = new TransferEventArgs(filePath, blob);
            InvokeThreadSafeEvent(null, failedEventArgs, FileFailed);
        }

        // Returned even if the entry had already been removed elsewhere and no event was raised.
        return GetFileTransferFailedResult();

        FileTransferResult GetCompleteFileTransferResult()
            => new FileTransferResult(filePath, GetLogPrefix() + "File '" + filePath + "' transferred.",
                WorkStatus.Completed);

        FileTransferResult GetFileTransferFailedResult()
            => new FileTransferResult(filePath,
                $"{GetLogPrefix()}File '{filePath}' failed to transfer after {MaxNumberOfUploadRetries} retries.",
                WorkStatus.Faulted);
    }

    /// <summary>
    /// Runs on DataMovement's completion of an upload; the transfer counts only if validation
    /// passes, otherwise it is queued again and no event is raised.
    /// </summary>
    private void FileUploadedCallback(object sender, TransferEventArgs e)
    {
        string fileTransferString = GetFileTransferFromToLogMessagePart(e);

        if (e.Destination is not CloudBlockBlob destBlob || e.Source is not string sourcePath)
        {
            Log("ERROR: 'Uploaded' callback called with non-upload transfer context. " + fileTransferString + ".");
            return;
        }

        // A rejected upload goes straight into SingleFileTransfersToRetry, so UploadFileAsync sees
        // it through ContainsKey after the attempt.
        if (!IsUploadedFileValid(destBlob, sourcePath))
        {
            Log("Upload succeeded, but didn't pass file validation, so will be retried. " + fileTransferString +
                ".");
            SingleFileTransfersToRetry[sourcePath] = destBlob;
            return;
        }

        Log("Upload succeeded. " + fileTransferString + ".");
        InvokeThreadSafeEvent(sender, e, FileTransferred);
    }

    /// <summary>
    /// False when no validator is set, and otherwise whatever IsValidUpload returns.
    /// </summary>
    private bool IsUploadedFileValid(CloudBlockBlob destBlob, string sourcePath)
    {
        return fileTransferValidator != null && fileTransferValidator.IsValidUpload(destBlob, sourcePath);
    }

    /// <summary>
    /// Download counterpart of FileUploadedCallback: the destination is the local path and the
    /// source is the blob, and the queue key is the local path.
    /// </summary>
    private void FileDownloadedCallback(object sender, TransferEventArgs e)
    {
        string transferFromToString = GetFileTransferFromToLogMessagePart(e);

        if (e.Destination is not string destPath || e.Source is not CloudBlockBlob sourceBlob)
        {
            Log("ERROR: 'Downloaded' callback called with non-download transfer context. " +
                transferFromToString + ".");
            return;
        }

        // A rejected download is queued by its local path and picked up by the single-file rounds
        // in DownloadFromBlobDirectoryAsync.
        if (!IsDownloadedFileValid(destPath, sourceBlob))
        {
            Log("Download succeeded, but didn't pass file validation, so will be retried. " +
                transferFromToString + ".");
            SingleFileTransfersToRetry[destPath] = sourceBlob;
            return;
        }

        Log("Download succeeded. " + transferFromToString + ".");
        InvokeThreadSafeEvent(sender, e, FileTransferred);
    }
    
    /// <summary>
    /// False when no validator is set, and otherwise whatever IsValidDownload returns.
    /// </summary>
    private bool IsDownloadedFileValid(string destPath, CloudBlockBlob sourceBlob)
    {
        return fileTransferValidator != null && fileTransferValidator.IsValidDownload(destPath, sourceBlob);
    }

    /// <summary>
    /// Records a failed upload under its local source path; the retry decision is left to
    /// UploadFileAsync.
    /// </summary>
    private void FileFailedUploadCallback(object sender, TransferEventArgs e)
    {
        string transferFromToString = GetFileTransferFromToLogMessagePart(e);

        if (e.Destination is not CloudBlockBlob destBlob || e.Source is not string sourcePath)
        {
            Log("ERROR: 'Upload failed' callback called with non-upload transfer context. " +
                transferFromToString + ".");
            return;
        }

        // Reads e.Exception.Message, so the failure args are expected to carry an exception.
        Log("File upload failed, so will be retried. " + transferFromToString + ". Error message:" +
            e.Exception.Message);
        // Failures are only recorded here; the retry loops in UploadFileAsync move them into
        // SingleFileTransfersToRetry after each attempt or round ends.
        this.FailedFileTransfers[sourcePath] = destBlob;
    }

    /// <summary>
    /// Records a failed download under its local destination path; DownloadFromBlobDirectoryAsync
    /// moves these into the retry queue after each attempt or round.
    /// </summary>
    private void FileFailedDownloadCallback(object sender, TransferEventArgs e)
    {
        string transferFromToString = GetFileTransferFromToLogMessagePart(e);

        if (e.Destination is not string destPath || e.Source is not CloudBlockBlob sourceBlob)
        {
            Log("ERROR: 'Download failed' callback called with non-download transfer context. " +
                transferFromToString + ".");
            return;
        }

        Log("File download failed, so will be retried. " + transferFromToString + ". Error message:" +
            e.Exception.Message);
        this.FailedFileTransfers[destPath] = sourceBlob;
    }

    /// <summary>
    /// Skips are logged and forwarded without being queued, so a skipped file is never retried.
    /// </summary>
    private void FileSkippedCallback(object sender, TransferEventArgs e)
    {
        Log($"Transfer skipped. {e.Source}.");

        InvokeThreadSafeEvent(sender, e, FileSkipped);
    }

    /// <summary>
    /// A new DataTransferEventArgs is built for each call. With a captured context, Send blocks the
    /// calling transfer callback until the handler has run on that context.
    /// </summary>
    private void InvokeThreadSafeEvent(object? sender, TransferEventArgs e, EventHandler<DataTransferEventArgs>? eventHandler)
    {
        if (syncContext == null)
        {
            // Invoke event on this thread, which is probably the calling thread
            eventHandler?.Invoke(sender, ToDataTransferEventArgs(e));
        }
        else
        {
            // Don't expect code below to produce any exceptions - it will just invoke another event.
            syncContext.Send(_ => eventHandler?.Invoke(sender, ToDataTransferEventArgs(e)), null);
        }
    }

    /// <summary>
    /// A fixed pause that does not grow between tries: with the default 5, each transfer-level
    /// retry waits 5 seconds.
    /// </summary>
    private async Task WaitBeforeRetryTransferAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(InitialRequestRetryIntervalSeconds));
    }
}

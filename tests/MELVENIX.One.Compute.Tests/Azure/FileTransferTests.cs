/*
 * Integration tests of BlobStorageFileTransferService against the storage emulator. Local folders
 * are uploaded to blob containers and downloaded back, with include and exclude glob patterns,
 * ShouldTransfer and ShouldOverwrite callbacks, a validator, retries and transfer events. Each
 * test makes a fresh container reached through an account SAS URL, plus fresh temp folders. The
 * helpers build transfer specifications and list blobs or files as sorted, '/'-separated relative
 * names, so results compare directly with AllFiles.
 */
using MELVENIX.One.Compute.Core.DataTransfer;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.Scheduling;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.StorageLibrary.Azure.FileTransfer;
using MELVENIX.One.Compute.StorageLibrary.Azure.Utilities;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using NSubstitute;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Azure;

public class FileTransferTests : IDisposable
{
    /// <summary>
    /// Every folder from NewFolder lives under this root, and Dispose deletes it.
    /// </summary>
    private readonly string tempRoot = Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
    }

    /// <summary>
    /// Four files at three depths and with two extensions, so patterns can select by name, by
    /// extension and by folder.
    /// </summary>
    private static readonly string[] AllFiles = ["a.txt", "b.log", "sub/c.txt", "sub/deep/d.txt"];

    // An account SAS on the container URI: Azurite refuses Exists() with a container-level SAS.
    private static (CloudBlobContainer Container, string Url) NewContainer()
    {
        var account = CloudStorageAccount.DevelopmentStorageAccount;
        var container = account.CreateCloudBlobClient().GetContainerReference("ft-" + Guid.NewGuid().ToString("N"));
        container.CreateIfNotExists();
        string sas = account.GetSharedAccessSignature(new SharedAccessAccountPolicy
        {
            Permissions = SharedAccessAccountPermissions.Read | SharedAccessAccountPermissions.Write |
                          SharedAccessAccountPermissions.List | SharedAccessAccountPermissions.Create |
                          SharedAccessAccountPermissions.Add | SharedAccessAccountPermissions.Delete,
            Services = SharedAccessAccountServices.Blob,
            ResourceTypes = SharedAccessAccountResourceTypes.Service | SharedAccessAccountResourceTypes.Container |
                            SharedAccessAccountResourceTypes.Object,
            SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1),
            Protocols = SharedAccessProtocol.HttpsOrHttp
        });
        // The URL carries the SAS query, so the service reaches the container without any other
        // credentials.
        return (container, container.Uri + sas);
    }

    /// <summary>
    /// With no files, the folder is only a path and is not created; a download into it must create
    /// it.
    /// </summary>
    private string NewFolder(params string[] files)
    {
        string root = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
        foreach (string file in files)
        {
            string path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "content of " + file);
        }
        return root;
    }

    /// <summary>
    /// Null patterns are passed through as null, so the service sees "no include" or "no exclude"
    /// rather than an empty list.
    /// </summary>
    private static FileTransferSpecification Upload(string folder, string url, string blobFolder, string[]? include = null, string[]? exclude = null) => new()
    {
        SourceSpecification = new FileSystemDirectorySpecification { Directory = folder },
        DestinationSpecification = new BlobDirectorySpecification { ContainerUrl = url, Directory = blobFolder },
        SelectedFiles = include!, ExcludedFiles = exclude!
    };

    private static FileTransferSpecification Download(string url, string blobFolder, string folder, string[]? include = null, string[]? exclude = null) => new()
    {
        SourceSpecification = new BlobDirectorySpecification { ContainerUrl = url, Directory = blobFolder },
        DestinationSpecification = new FileSystemDirectorySpecification { Directory = folder },
        SelectedFiles = include!, ExcludedFiles = exclude!
    };

    /// <summary>
    /// The flat listing returns blobs at every depth under virtual folders.
    /// </summary>
    private static string[] BlobNames(CloudBlobContainer container) =>
        container.ListBlobs(useFlatBlobListing: true).OfType<CloudBlockBlob>().Select(b => b.Name).Order().ToArray();

    /// <summary>
    /// Separators become '/' so local paths compare equal to blob-style names on any platform.
    /// </summary>
    private static string[] LocalFiles(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order().ToArray();

    /// <summary>
    /// One upload try and no request retries keep the failure tests short. The optional validator
    /// lets a test inject a substitute.
    /// </summary>
    private static BlobStorageFileTransferService FastService(IFileTransferValidator? validator = null) =>
        new(validator ?? new FileTransferValidator(), false)
        {
            MaxNumberOfUploadRetries = 1, MaxNumberOfRequestRetries = 0, InitialRequestRetryIntervalSeconds = 0
        };

    [Fact]
    public async Task UploadsAFolderAndDownloadsItBackIntoARelativeFolder()
    {
        var (container, url) = NewContainer();
        string source = NewFolder(AllFiles);
        var service = new BlobStorageFileTransferService(false);
        var transferred = new List<DataTransferEventArgs>();
        service.FileTransferred += (_, e) => transferred.Add(e);

        // Upload gives one result per file, four here.
        var uploads = (await service.UploadFilesAsync([Upload(source, url, "runs/1")])).ToList();

        Assert.Equal(4, uploads.Count);
        Assert.All(uploads, r => Assert.Equal(WorkStatus.Completed, r.TransferStatus));
        Assert.Equal(AllFiles.Select(f => "runs/1/" + f), BlobNames(container));
        // FileTransferred fires once for each uploaded file.
        Assert.Equal(4, transferred.Count);

        string relative = "ft-dl-" + Guid.NewGuid().ToString("N");
        // The download target is given as a relative path and lands under the current directory,
        // so the finally block deletes it there.
        string resolved = Path.Combine(Environment.CurrentDirectory, relative);
        try
        {
            // Download patterns match full blob names, so the include pattern carries the
            // "runs/1/" prefix. Of the three .txt blobs, sub/deep/d.txt is dropped by the exclude.
            // The local paths keep only the part after "runs/1".
            var downloads = (await service.DownloadFilesAsync(
                [Download(url, "runs/1", relative, ["runs/1/**/*.txt"], ["**/deep/**"])])).ToList();

            // Unlike upload, download gives a single result for the whole specification.
            Assert.Equal(WorkStatus.Completed, Assert.Single(downloads).TransferStatus);
            Assert.Equal(["a.txt", "sub/c.txt"], LocalFiles(resolved));
            Assert.Equal("content of sub/c.txt", File.ReadAllText(Path.Combine(resolved, "sub", "c.txt")));
            // 6 is the 4 upload events plus the 2 files downloaded.
            Assert.Equal(6, transferred.Count);
        }
        finally
        {
            Directory.Delete(resolved, true);
        }
    }

    [Fact]
    public async Task AnEmptyFolderIsTheContainerRoot()
    {
        var (container, url) = NewContainer();
        var service = FastService();
        string target = NewFolder();

        // An empty blob folder puts the blobs at the container root, with no prefix.
        await service.UploadFilesAsync([Upload(NewFolder(AllFiles), url, "")]);
        await service.DownloadFilesAsync([Download(url, "", target)]);

        Assert.Equal(AllFiles, BlobNames(container));
        Assert.Equal(AllFiles, LocalFiles(target));
    }

    [Theory]
    [InlineData(new[] { "**/*.txt" }, null, new[] { "a.txt", "sub/c.txt", "sub/deep/d.txt" })]
    [InlineData(null, new[] { "sub/**" }, new[] { "a.txt", "b.log" })]
    [InlineData(new[] { "**/*.txt" }, new[] { "sub/deep/**" }, new[] { "a.txt", "sub/c.txt" })]
    public async Task UploadPatternsSelectFiles(string[]? include, string[]? exclude, string[] expected)
    {
        var (container, url) = NewContainer();

        // "/in\\" still gives the prefix "in/", so a leading slash and a trailing backslash do not
        // change the blob folder.
        await FastService().UploadFilesAsync([Upload(NewFolder(AllFiles), url, "/in\\", include, exclude)]);

        Assert.Equal(expected.Select(f => "in/" + f), BlobNames(container));
    }

    [Fact]
    public async Task DownloadPatternsAreMatchedAgainstFullBlobNames()
    {
        var (_, url) = NewContainer();
        var service = FastService();
        await service.UploadFilesAsync([Upload(NewFolder(AllFiles), url, "in")]);
        string all = NewFolder(), shortPattern = NewFolder(), excludeOnly = NewFolder();

        // Three downloads run in one call, each into its own folder.
        await service.DownloadFilesAsync([
            Download(url, "in", all), Download(url, "in", shortPattern, ["*.txt"]),
            Download(url, "in", excludeOnly, null, ["**/*.log"])
        ]);

        Assert.Equal(AllFiles, LocalFiles(all));
        // "*.txt" does not match "in/a.txt"; exclude patterns alone select all other files.
        Assert.Empty(LocalFiles(shortPattern));
        // Only b.log is excluded; the other three files come down.
        Assert.Equal(["a.txt", "sub/c.txt", "sub/deep/d.txt"], LocalFiles(excludeOnly));
    }

    [Fact]
    public async Task ShouldTransferRefusalsAreLeftOut()
    {
        var (container, url) = NewContainer();
        var service = FastService();
        // For uploads the source passed to ShouldTransfer is the local path as a string.
        service.ShouldTransfer = (source, _) => !((string)source).EndsWith(".log");

        var uploads = (await service.UploadFilesAsync([Upload(NewFolder(AllFiles), url, "in")])).ToList();

        Assert.Equal(4, uploads.Count);
        // The refused file still takes a slot in the results, as a null entry, so the count stays
        // 4.
        Assert.Single(uploads, r => r is null);
        Assert.DoesNotContain("in/b.log", BlobNames(container));

        string target = NewFolder();
        // For downloads the source is the CloudBlockBlob.
        service.ShouldTransfer = (source, _) => ((CloudBlockBlob)source).Name.EndsWith("c.txt");
        await service.DownloadFilesAsync([Download(url, "in", target)]);
        Assert.Equal(["sub/c.txt"], LocalFiles(target));
    }

    [Fact]
    public async Task ShouldOverwriteRefusalSkipsExistingFiles()
    {
        var (container, url) = NewContainer();
        string source = NewFolder("a.txt"), target = NewFolder("a.txt");
        var service = FastService();
        await service.UploadFilesAsync([Upload(source, url, "in")]);
        var skipped = new List<DataTransferEventArgs>();
        service.FileSkipped += (_, e) => skipped.Add(e);
        // Refusing every overwrite makes both directions skip the existing destination.
        service.ShouldOverwrite = (_, _) => false;
        File.WriteAllText(Path.Combine(source, "a.txt"), "changed");
        File.WriteAllText(Path.Combine(target, "a.txt"), "local");

        var upload = await service.UploadFilesAsync([Upload(source, url, "in")]);
        await service.DownloadFilesAsync([Download(url, "in", target)]);

        // DataMovement throws on a refused single upload; the service retries it and then reports it complete.
        Assert.Equal(WorkStatus.Completed, Assert.Single(upload).TransferStatus);
        // One skip for the upload and one for the download.
        Assert.Equal(2, skipped.Count);
        // The blob keeps its first upload's content.
        Assert.Equal("content of a.txt", container.GetBlockBlobReference("in/a.txt").DownloadText());
        Assert.Equal("local", File.ReadAllText(Path.Combine(target, "a.txt")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TransfersThatNeverValidateFail(bool upload)
    {
        var (_, url) = NewContainer();
        string source = NewFolder("a.txt");
        await FastService().UploadFilesAsync([Upload(source, url, "in")]);
        // An NSubstitute mock returns false from bool members by default, so every IsValidUpload
        // and IsValidDownload check fails.
        var service = FastService(Substitute.For<IFileTransferValidator>());
        var failed = new List<DataTransferEventArgs>();
        var transferred = 0;
        service.FileFailed += (_, e) => failed.Add(e);
        service.FileTransferred += (_, _) => transferred++;

        var results = upload
            ? await service.UploadFilesAsync([Upload(source, url, "in")])
            : await service.DownloadFilesAsync([Download(url, "in", NewFolder())]);

        Assert.Equal(WorkStatus.Faulted, Assert.Single(results).TransferStatus);
        Assert.Equal(0, transferred);
        var args = Assert.Single(failed);
        // The blob is the Destination of an upload and the Source of a download.
        Assert.IsType<CloudBlockBlob>(upload ? args.Destination : args.Source);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TransfersThatFailEveryRoundFault(bool upload)
    {
        var (container, url) = NewContainer();
        // Creating "a.txt/x" makes a.txt a directory in the target, so the downloaded file cannot
        // be written there.
        string source = NewFolder("a.txt"), target = NewFolder("a.txt/x");
        var service = FastService();
        await service.UploadFilesAsync([Upload(source, url, "in")]);
        var failed = new List<DataTransferEventArgs>();
        service.FileFailed += (_, e) => failed.Add(e);
        // Deleting the container makes every upload round fail.
        if (upload) container.Delete();

        // Uploads go to a container that is gone; downloads meet a folder where a.txt belongs.
        var results = upload
            ? await service.UploadFilesAsync([Upload(source, url, "in")])
            : await service.DownloadFilesAsync([Download(url, "in", target)]);

        Assert.Equal(WorkStatus.Faulted, Assert.Single(results).TransferStatus);
        Assert.Single(failed);
        // The file given up on is not tried again by the instance's next transfer.
        var next = upload
            ? await service.UploadFilesAsync([Upload(source, NewContainer().Url, "in")])
            : await service.DownloadFilesAsync([Download(url, "in", NewFolder())]);
        // With a fresh container or folder the next transfer completes, and no further FileFailed
        // is raised.
        Assert.Equal(WorkStatus.Completed, Assert.Single(next).TransferStatus);
        Assert.Single(failed);
    }

    [Fact]
    public async Task DownloadFromAMissingContainerFaults()
    {
        var (container, url) = NewContainer();
        container.Delete();

        // A missing source container gives one faulted result, not an exception.
        var results = await FastService().DownloadFilesAsync([Download(url, "in", NewFolder())]);

        Assert.Equal(WorkStatus.Faulted, Assert.Single(results).TransferStatus);
    }

    [Fact]
    public async Task ValidatorComparesLengthAndMd5()
    {
        var (container, url) = NewContainer();
        string source = NewFolder("a.txt");
        string file = Path.Combine(source, "a.txt");
        await FastService().UploadFilesAsync([Upload(source, url, "in")]);
        var blob = container.GetBlockBlobReference("in/a.txt");
        var validator = new FileTransferValidator();

        // An unchanged file matches the blob's length and MD5.
        Assert.True(validator.IsValidUpload(blob, file));
        // "content of a.tx!" has the same 16 characters as the original, so only the MD5 tells
        // them apart.
        File.WriteAllText(file, "content of a.tx!");
        Assert.False(validator.IsValidDownload(file, blob));
        // A shorter file fails on length.
        File.WriteAllText(file, "shorter");
        Assert.False(validator.IsValidUpload(blob, file));
    }

    [Fact]
    public async Task SpecificationsOfTheWrongKindsAreSkipped()
    {
        var (container, url) = NewContainer();
        string folder = NewFolder("a.txt");
        var service = FastService();
        var blobs = new BlobDirectorySpecification { ContainerUrl = url, Directory = "in" };
        var local = new FileSystemDirectorySpecification { Directory = folder };
        var lake = new ResultLakeStorageSpecification();

        // Blob to blob, local to lake, and an empty container URL are each not a valid upload
        // pair. Every one is skipped, so nothing is uploaded and no result is given.
        var uploads = await service.UploadFilesAsync([
            new() { SourceSpecification = blobs, DestinationSpecification = blobs },
            new() { SourceSpecification = local, DestinationSpecification = lake },
            Upload(folder, "", "in")
        ]);
        // Local to local and blob to lake are likewise skipped by download.
        var downloads = await service.DownloadFilesAsync([
            new() { SourceSpecification = local, DestinationSpecification = local },
            new() { SourceSpecification = blobs, DestinationSpecification = lake }
        ]);

        Assert.Empty(uploads);
        Assert.Empty(downloads);
        Assert.Empty(BlobNames(container));
    }

    [Fact]
    public async Task ContainerHelperListsFoldersUnderAPrefixWithoutTrailingSlash()
    {
        var (container, url) = NewContainer();
        // "linux/x640" shares the text prefix "linux/x64" but is another folder. The listing must
        // leave it out even though the query prefix has no trailing slash.
        foreach (string name in new[] { "linux/x64/app1/1.0/a.ocp", "linux/x64/app2/2.0/b.ocp", "linux/x64/readme.txt", "linux/x640/other.txt" })
        {
            container.GetBlockBlobReference(name).UploadText(name);
        }

        var items = (await new BlobContainerHelper(Substitute.For<ILogger>(), new Uri(url))
            .GetBlobHierarchyItemsAsync("linux/x64")).ToList();

        // Subfolders come back as prefixes ending in '/', and the file directly under the prefix
        // comes back as a blob.
        Assert.Equal(["linux/x64/app1/", "linux/x64/app2/"], items.Where(i => i.IsPrefix).Select(i => i.Prefix).Order());
        Assert.Equal("linux/x64/readme.txt", Assert.Single(items, i => i.IsBlob).Blob.Name);
    }
}

/*
 * Integration tests of AzureStorageJobPropertiesService against the storage emulator. Saving a job
 * writes a job-properties row, plus a work-item-properties row for the graph and for each of its
 * units. Each unit's result storage type and directory come from its output destinations. The
 * tests read, update, filter and delete these rows, and page through a user's jobs with
 * continuation tokens.
 */
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.JobProperties;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableServices;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Azure;

public class JobPropertiesTests
{
    /// <summary>
    /// Both service arguments use the same development storage account.
    /// </summary>
    private static readonly AccountInfo Account = new("UseDevelopmentStorage=true");

    /// <summary>
    /// Builds one output file specification per destination, with no source.
    /// </summary>
    private static WorkUnit Unit(string id, params StorageSpecification[] destinations) => new()
    {
        Id = id,
        OutputFileSpecifications = destinations.Select(d => new FileTransferSpecification { DestinationSpecification = d }).ToList(),
    };

    [Fact]
    public async Task JobAndWorkItemPropertiesAreSavedReadUpdatedAndDeleted()
    {
        var service = new AzureStorageJobPropertiesService(Account, Account);
        var graph = new FlowGraph(
            Unit("blob", new BlobDirectorySpecification { Directory = "out/blob" }),
            Unit("lake", new ResultLakeStorageSpecification()),
            Unit("both", new ResultLakeStorageSpecification(), new BlobDirectorySpecification { Directory = "out/both" }),
            Unit("none"));
        var job = new Job { UserId = "u'" + Guid.NewGuid(), Name = "o'neil", ServiceName = "svc", Work = graph };
        // "EnvironmentId" is read back as its own property; "Color" comes back only through the
        // indexer.
        job["EnvironmentId"] = "env";
        job["Color"] = "red";

        await service.SaveJobPropertiesAsync(job);

        var saved = await service.GetJobPropertiesAsync(job.JobId);
        Assert.Equal((job.UserId, "o'neil", "svc", "env", "red"), (saved.UserId, saved.Name, saved.ServiceName, saved.EnvironmentId, saved["Color"]));
        var items = (await service.GetWorkItemProperties(job.JobId)).ToDictionary(i => i.Id);
        // 5 rows: the graph and its four units.
        Assert.Equal(5, items.Count);
        // A blob destination gives UserContainer and takes its directory.
        Assert.Equal((ResultStorageTypes.UserContainer, "out/blob"), (items["blob"].ResultStorageType, items["blob"].WorkItemDirectory));
        // A lake destination gives ResultLake with directory "jobId/unitId".
        Assert.Equal((ResultStorageTypes.ResultLake, job.JobId + "/lake"), (items["lake"].ResultStorageType, items["lake"].WorkItemDirectory));
        // Both kinds combine the flags, and the directory comes from the blob destination.
        Assert.Equal((ResultStorageTypes.ResultLake | ResultStorageTypes.UserContainer, "out/both"), (items["both"].ResultStorageType, items["both"].WorkItemDirectory));
        // No destination gives Unknown with no directory; the unit's parent is the graph.
        Assert.Equal((ResultStorageTypes.Unknown, null, graph.Id), (items["none"].ResultStorageType, items["none"].WorkItemDirectory, items["none"].ParentId));
        Assert.Equal("lake", (await service.GetWorkItemProperties(job.JobId, "lake")).Id);
        Assert.Null(await service.GetWorkItemProperties(job.JobId, "missing"));

        saved.Name = "renamed";
        saved["Color"] = "blue";
        saved.Properties.Add("Shape", "round");
        await service.UpdateJobPropertiesAsync(saved);
        var updated = (await service.GetJobPropertiesForUserAsync(job.UserId)).Single();
        Assert.Equal(("renamed", "blue", "round"), (updated.Name, updated["Color"], updated["Shape"]));
        // The partition key is the user id, so this filter finds the user's job by its new name.
        var filter = TableFilter.Partition(job.UserId).And(TableFilter.Equal("Name", "renamed")).Filter;
        Assert.Equal(job.JobId, (await service.GetJobPropertiesUsingTableFilterAsync(filter)).Single().JobId);
        // The old name no longer matches, which shows the update replaced it.
        Assert.Empty(await service.GetJobPropertiesUsingTableFilterAsync(TableFilter.Partition(job.UserId).And(TableFilter.Equal("Name", "o'neil")).Filter));

        await service.DeleteJobPropertiesAsync(job.JobId);
        Assert.Null(await service.GetJobPropertiesAsync(job.JobId));
        Assert.Empty(await service.GetWorkItemProperties(job.JobId));
        // Deleting a job that is already gone must not throw.
        await service.DeleteJobPropertiesAsync(job.JobId);
    }

    [Fact]
    public async Task SegmentedQueriesPageWithContinuationTokens()
    {
        var service = new AzureStorageJobPropertiesService(Account, Account);
        var table = new AzureStorageTableHelper<JobPropertiesToAzureStorageTableEntityAdapter>("jobproperties", Account);
        var user = "pages-" + Guid.NewGuid();
        // Inserts rows straight through the table helper, skipping the service, to make many rows
        // quickly.
        using (var insert = table.BeginTransaction(10))
        {
            // 1001 rows is one more than the 1000 entities an Azure Table query returns per
            // segment. The first page is full, the second holds one row, and after that no token
            // is left.
            for (var i = 0; i < 1001; i++)
                insert.Add(new(new JobProperties { UserId = user, JobId = $"{user}-{i:D4}", CreationTimestamp = DateTime.UtcNow }));
            await insert.CommitAsync();
        }

        try
        {
            var (first, token) = await service.GetJobPropertiesForUserInSegmentsAsync(user);
            var (rest, end) = await service.GetJobPropertiesForUserInSegmentsAsync(user, token);
            Assert.Equal((1000, 1), (first.Count(), rest.Count()));
            Assert.NotNull(token);
            Assert.Null(end);

            var (syncFirst, syncToken) = service.GetJobPropertiesForUserInSegments(user);
            Assert.Single(service.GetJobPropertiesForUserInSegments(user, syncToken).Jobs);
            Assert.Equal(1000, syncFirst.Count());

            var filter = TableFilter.Partition(user).Filter;
            var (page, filterToken) = await service.GetJobPropertiesUsingTableFilterInSegmentsAsync(filter);
            var (last, filterEnd) = await service.GetJobPropertiesUsingTableFilterInSegmentsAsync(filter, filterToken);
            // Filtered pages may split differently, so the test checks only that the two pages
            // together hold all 1001 distinct jobs.
            Assert.Equal(1001, page.Concat(last).Select(j => j.JobId).Distinct().Count());
            Assert.Null(filterEnd);
        }
        finally
        {
            // Cleanup runs even after a failed assertion, removing the user's whole partition.
            using var delete = table.BeginTransaction(10);
            foreach (var entity in table.ExecuteQuery(table.GetPartition(user)))
                delete.Delete(entity);
            await delete.CommitAsync();
        }
    }
}

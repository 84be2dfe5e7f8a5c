/*
 * Tests that per-job queue names are derived by cleaning and capping a queue name joined with a
 * job id, and that a flow-model item entity keeps a work unit's identifying fields while storing
 * its content in a form whose raw UTF-8 text is not the JSON. The entity test then reads the JSON
 * back through the same serialization binder, so the embedded type name must map back to WorkUnit.
 */
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Serialization;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.MessageQueue;
using Newtonsoft.Json;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Storage;

public class QueueNameAndEntityTests
{
    [Theory]
    [InlineData("Work--Queue", "-1-", "work-queue-1")]
    [InlineData("Jobs", "AB_c 12!", "jobs-abc12")]
    [InlineData("queue", "0123456789012345678901234567890123456789012345678901234567890123", "queue-012345678901234567890123456789012345678901234567890123456")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "abc", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void JobQueueNameIsCleanedAndCapped(string queue, string jobId, string expected)
    {
        Assert.Equal(expected, MessageQueueHelper.GetJobMessageQueueName(queue, jobId));
    }

    /// <summary>
    /// "q" with no job id, and "!!" with "_" (which cleans to nothing), are too short, so each call
    /// returns a new GUID string instead.
    /// </summary>
    [Theory]
    [InlineData("q", null)]
    [InlineData("!!", "_")]
    public void TooShortQueueNameBecomesRandomGuid(string queue, string? jobId)
    {
        var first = MessageQueueHelper.GetJobMessageQueueName(queue, jobId!);
        Assert.True(Guid.TryParse(first, out _));
        Assert.NotEqual(first, MessageQueueHelper.GetJobMessageQueueName(queue, jobId!));
    }

    [Fact]
    public void FlowModelItemEntityCompressesAndGivesBackWorkItemJson()
    {
        var unit = new WorkUnit { JobId = "job1", Id = "unit1", ParentId = "graph1", Tag = "t", BatchNumber = 4, Request = "run" };

        var entity = new FlowModelItemEntity(unit);
        var json = entity.ExtractWorkItemContentAsJson();
        var back = JsonConvert.DeserializeObject<WorkItem>(json, new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new MelvenixPrefixJsonSerializationBinder(),
        });

        Assert.Equal(("job1", "unit1", "graph1", "t", 4), (entity.JobId, entity.WorkItemId, entity.ParentId, entity.Tag, entity.BatchNumber));
        // Decoding the stored bytes as UTF-8 must not yield the JSON, so the content is not kept
        // as plain text.
        Assert.DoesNotContain(json, System.Text.Encoding.UTF8.GetString(entity.WorkItemContent));
        Assert.Contains("OBBEBEX.One.Compute.Core.FlowModel.WorkUnit", json);
        var backUnit = Assert.IsType<WorkUnit>(back);
        Assert.Equal(("job1", "unit1", "graph1", "t", 4, "run"), (backUnit.JobId, backUnit.Id, backUnit.ParentId, backUnit.Tag, backUnit.BatchNumber, backUnit.Request));
        // An entity built with no work item gives an empty string rather than throwing.
        Assert.Equal(string.Empty, new FlowModelItemEntity().ExtractWorkItemContentAsJson());
    }
}

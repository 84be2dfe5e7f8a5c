/*
 * Exercises the Azure Storage queue wrappers against the local storage emulator. The typed
 * AzureMessageQueue is tested for send, peek, receive, complete and fail, alongside the senders
 * that take a queue name per call and MessageSenderAndReceiver, which gets its queues from an
 * IStorageServiceFactory. Most tests make their own queue with a fresh random name and read
 * results back through a plain QueueClient, so the assertions see what the service holds rather
 * than what the wrapper reports. Failed and unreadable messages are checked in a companion queue
 * named with a "-fail" suffix. The tests that use the shared worktoschedule queue and table pick
 * out their rows and messages by a per-run job id.
 */
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Azure.Storage.Sas;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Messages;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.StorageLibrary.Azure.MessageQueue;
using MELVENIX.One.Compute.StorageLibrary.Factory;
using MELVENIX.One.Compute.StorageLibrary.MessageQueue;
using Newtonsoft.Json.Linq;
using NSubstitute;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Azure;

public class MessageQueueTests
{
    public class Note
    {
        public string? Text { get; set; }
    }

    private const string Storage = "UseDevelopmentStorage=true";
    /// <summary>
    /// xUnit builds a new class instance for each test, so this substitute only records calls made
    /// by the current test and the Received checks cannot see other tests' calls.
    /// </summary>
    private readonly ILogger logger = Substitute.For<ILogger>();

    /// <summary>
    /// "mq-" plus 32 lowercase hex digits gives a 35-character name that fits Azure's queue naming
    /// rules of lowercase letters, digits and hyphens, and it still fits after the five-character
    /// "-fail" suffix is added.
    /// </summary>
    private static string NewName() => "mq-" + Guid.NewGuid().ToString("N");

    private static QueueClient Raw(string name) => new(Storage, name);

    /// <summary>
    /// Peeks at most 32 messages, the service's peek limit, without hiding them, and pulls the Text
    /// field out of each JSON body.
    /// </summary>
    private static string[] Texts(string queue) =>
        Raw(queue).PeekMessages(32).Value.Select(m => JObject.Parse(m.MessageText)["Text"]!.ToString()).ToArray();

    [Fact]
    public async Task SendsPeeksReceivesCompletesAndFails()
    {
        string name = NewName();
        using var queue = new AzureMessageQueue<Note>(Storage, name, logger);
        await queue.SendMessage(new Note { Text = "one" });
        await queue.SendMessage(new Note { Text = "two" });

        // Peeking leaves both messages visible, so the receives below still get "one" first.
        Assert.Equal(["one", "two"], (await queue.PeekMessages(32)).Select(n => n.Text));
        Note first = (await queue.GetMessage())!;
        await queue.CompleteMessage(first);
        Note second = (await queue.GetMessage())!;
        // The checks below confirm that failing logs the reason through the logger and moves the
        // body to the fail queue.
        await queue.FailMessage(second, "broken");

        Assert.Equal("one", first.Text);
        Assert.Null(await queue.GetMessage());
        Assert.Equal(["two"], Texts(name + "-fail"));
        // Neither the completed message nor the failed one is left in the main queue.
        Assert.Empty(Raw(name).PeekMessages(32).Value);
        await logger.Received().LogErrorAsync(Arg.Any<string>(), "broken");

        // A single call removes both the main queue and its fail queue.
        queue.DeleteQueue();
        Assert.False(Raw(name).Exists().Value);
        Assert.False(Raw(name + "-fail").Exists().Value);
    }

    /// <summary>Shows what the queue holds and refreshes a message's visibility as its maintenance loop does.</summary>
    public class Probe(string name, ILogger logger) : AzureMessageQueue<Note>(Storage, name, logger)
    {
        /// <summary>
        /// Counts the entries in the base class's CurrentMessages collection.
        /// </summary>
        public int Held => CurrentMessages.Count;

        /// <summary>
        /// The note must still have an entry in MessagesInProcess, so this only works for a note
        /// that has been received and not yet completed or failed.
        /// </summary>
        public Task RefreshVisibility(Note note) => SetMessageInvisibilityAsync(MessagesInProcess[note]);
    }

    [Fact]
    public async Task MessageWhoseFirstVisibilityUpdateFailsIsNotHeld()
    {
        using var queue = new Probe(NewName(), logger);
        await queue.SendMessage(new Note { Text = "one" });
        queue.MessageInvisibilityTimeSeconds = -1; // the service refuses the update

        // The visibility update made right after receiving fails, and GetMessage surfaces that
        // failure as an InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.GetMessage());

        // After that failure the message is not kept in the tracked set.
        Assert.Equal(0, queue.Held);
        queue.DeleteQueue();
    }

    [Fact]
    public async Task CompleteDuringAVisibilityRefreshDeletesTheMessage()
    {
        string name = NewName();
        using var queue = new Probe(name, logger);
        await queue.SendMessage(new Note { Text = "one" });
        Note note = (await queue.GetMessage())!;

        // The refresh is started but not awaited, so the completion runs while the refresh may
        // still be in flight; awaiting it afterwards surfaces any exception it threw.
        Task refresh = queue.RefreshVisibility(note);
        await queue.CompleteMessage(note);
        await refresh;

        // An ApproximateMessagesCount of zero shows the refresh did not put the message back.
        Assert.Equal(0, (await Raw(name).GetPropertiesAsync()).Value.ApproximateMessagesCount);
        queue.DeleteQueue();
    }

    [Fact]
    public async Task PeekingMoreThan32IsRefused()
    {
        using var queue = new AzureMessageQueue<Note>(Storage, NewName(), logger, false, false);

        // 33 is one past the service's 32-message peek limit.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => queue.PeekMessages(33));
        queue.DeleteQueue();
    }

    [Theory]
    [InlineData("{not json")]
    [InlineData("null")]
    public async Task PayloadThatDoesNotDeserializeGoesToTheFailQueue(string payload)
    {
        string name = NewName();
        using var queue = new AzureMessageQueue<Note>(Storage, name, logger);
        // The payload goes in through the raw client and skips the wrapper's serialization; one
        // case is malformed JSON and the other is the JSON literal null.
        await Raw(name).SendMessageAsync(payload);

        // GetMessage returns null instead of throwing, copies the body unchanged to the fail queue
        // and removes it from the main queue.
        Assert.Null(await queue.GetMessage());
        Assert.Equal(payload, Assert.Single(Raw(name + "-fail").PeekMessages(32).Value).MessageText);
        Assert.Empty(Raw(name).PeekMessages(32).Value);
        queue.DeleteQueue();
    }

    [Fact]
    public async Task QueueFromSasUriHasNoFailQueue()
    {
        string name = NewName();
        var raw = Raw(name);
        raw.Create();
        // A one-hour SAS URI with all permissions; the wrapper gets only this URI and no
        // connection string.
        Uri sas = raw.GenerateSasUri(QueueSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1));
        using var queue = new AzureMessageQueue<Note>(sas.ToString(), logger);

        await queue.SendMessage(new Note { Text = "sas" });
        Note note = (await queue.GetMessage())!;
        await queue.FailMessage(note, "broken");

        Assert.Equal("sas", note.Text);
        // FailMessage still removes the message, but no "-fail" queue is created beside it.
        Assert.Empty(raw.PeekMessages(32).Value);
        Assert.False(Raw(name + "-fail").Exists().Value);
        raw.Delete();
    }

    [Fact]
    public async Task SenderSendsOneMessagePerCall()
    {
        string name = NewName();
        // The sender takes the queue name on each call; this test leaves both queues it creates in
        // place.
        var sender = new AzureMessageSender<Note>(Storage, logger);

        await sender.SendMessageAsync(name, new Note { Text = "one" });
        await sender.SendMessageAsync(name, new Note { Text = "two" });

        Assert.Equal(["one", "two"], Texts(name));
        // Sending also creates the fail queue next to the target queue.
        Assert.True(Raw(name + "-fail").Exists().Value);
    }

    /// <summary>
    /// Reads the single worktoschedule row whose partition key is the job id. CreateQueryFilter
    /// escapes the interpolated value, and SingleOrDefault throws if a second row matches.
    /// </summary>
    private static TableEntity? WorkToScheduleRow(string jobId) =>
        new TableClient(Storage, "worktoschedule")
            .Query<TableEntity>(TableClient.CreateQueryFilter($"PartitionKey eq {jobId}")).SingleOrDefault();

    [Fact]
    public async Task ScheduleWorkSenderSendsThenWritesItsRow()
    {
        string name = NewName(), jobId = "job-" + Guid.NewGuid();
        var work = new WorkUnit { JobId = jobId };

        await new AzureScheduleWorkMessageSender(Storage, logger)
            .SendMessageAsync(name, new ScheduleWorkMessage { JobId = jobId, Work = work });

        // The message body carries the job id and the whole work unit, while the table row is
        // keyed by the job id and the work id.
        var message = JObject.Parse(Assert.Single(Raw(name).PeekMessages(32).Value).MessageText);
        Assert.Equal(jobId, (string?)message["JobId"]);
        Assert.Equal(work.Id, (string?)message["Work"]!["Id"]);
        var row = WorkToScheduleRow(jobId)!;
        Assert.Equal(work.Id, row.RowKey);
        Assert.Equal(jobId, row.GetString("JobId"));
    }

    private (MessageSenderAndReceiver Handler, IStorageServiceFactory Factory) NewHandler(string jobId)
    {
        var factory = Substitute.For<IStorageServiceFactory>();
        // Each factory call returns a real emulator queue. As the code shows, the factory's third
        // argument is passed to the constructor ahead of its second.
        factory.CreateMessageQueue<Note>(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<bool>())
            .Returns(c => new AzureMessageQueue<Note>(Storage, c.ArgAt<string>(0), logger, true, c.ArgAt<bool>(2), c.ArgAt<bool>(1)));
        var handler = new MessageSenderAndReceiver(logger);
        handler.SetStorageService(factory);
        handler.SetJobId(jobId);
        return (handler, factory);
    }

    [Fact]
    public async Task SenderAndReceiverUsesTheJobsQueue()
    {
        string jobId = Guid.NewGuid().ToString();
        string name = MessageQueueHelper.GetJobMessageQueueName("Work", jobId);
        // The handler never creates queues, so they are made here as a deployment would.
        new AzureMessageQueue<Note>(Storage, name, logger, true, false).Dispose();
        var (handler, factory) = NewHandler(jobId);

        await handler.SendMessageAsync("Work", new Note { Text = "one" });
        await handler.SendMessageAsync("Work", new Note { Text = "two" });
        Note first = (await handler.GetMessageAsync<Note>("Work"))!;
        await handler.CompleteMessageAsync("Work", first);
        Note second = (await handler.GetMessageAsync<Note>("Work"))!;
        await handler.FailMessageAsync("Work", second, "broken");

        // Sends and receives go through the job's queue in order.
        Assert.Equal(["one", "two"], new[] { first.Text, second.Text });
        Assert.Empty(Raw(name).PeekMessages(32).Value);
        Assert.Equal(["two"], Texts(name + "-fail"));
        // These counts pin how many queue objects the handler asks the factory for with each flag
        // combination over the six handler calls above.
        factory.Received(2).CreateMessageQueue<Note>(name, false, false);
        factory.Received(1).CreateMessageQueue<Note>(name, false, true);
        Raw(name).Delete();
        Raw(name + "-fail").Delete();
    }

    [Fact]
    public async Task ParallelReceiversShareOneQueue()
    {
        var factory = Substitute.For<IStorageServiceFactory>();
        factory.CreateMessageQueue<Note>(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<bool>())
            .Returns(_ => { Thread.Sleep(200); return Substitute.For<IMessageQueue<Note>>(); });
        var handler = new MessageSenderAndReceiver(logger);
        handler.SetStorageService(factory);
        handler.SetJobId("j");

        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(() => handler.GetMessageAsync<Note>("Work"))));

        // Exactly one queue is created for all four receives, so the handler must share it even
        // while its creation is in progress.
        factory.ReceivedWithAnyArgs(1).CreateMessageQueue<Note>(default!);
    }

    [Fact]
    public async Task QueueNameOver58CharactersIsRefused()
    {
        // A 54-character job id makes the job's queue name longer than 58 characters.
        var (handler, factory) = NewHandler(new string('a', 54));

        await Assert.ThrowsAsync<ArgumentException>(() => handler.SendMessageAsync("Work", new Note()));
        // The name is rejected before the factory is asked for a queue, and the logged error
        // mentions "too long".
        factory.DidNotReceiveWithAnyArgs().CreateMessageQueue<Note>(default!);
        await logger.Received().LogErrorAsync(Arg.Any<string>(), Arg.Is<string>(m => m.Contains("too long")));
    }

    [Fact]
    public async Task ScheduleWorkSendsToWorkToSchedule()
    {
        string jobId = "job-" + Guid.NewGuid();
        var scheduler = new ScheduleWork();
        scheduler.SetMessageSender(new AzureScheduleWorkMessageSender(Storage, logger));
        var work = new WorkUnit { JobId = "other", ParentId = "other" };

        await scheduler.ScheduleWorkAsync(new WorkUnit { JobId = jobId, ParentId = "parent-1" }, work);

        // ScheduleWorkAsync copies the job id and parent id from the first unit onto the scheduled
        // one, replacing "other".
        Assert.Equal((jobId, "parent-1"), (work.JobId, work.ParentId));
        Assert.Equal(work.Id, WorkToScheduleRow(jobId)!.RowKey);
        // The queue is shared by name: find this job's message and take it off.
        var queue = Raw("worktoschedule");
        // Runs up to 20 rounds, each receiving up to 32 messages and hiding them for one second.
        // Other jobs' messages reappear quickly while this loop keeps searching for its own.
        for (var round = 0; round < 20; round++)
        {
            foreach (var m in (await queue.ReceiveMessagesAsync(32, TimeSpan.FromSeconds(1))).Value)
            {
                var message = JObject.Parse(m.MessageText);
                if ((string?)message["JobId"] != jobId) continue;
                Assert.Equal(work.Id, (string?)message["Work"]!["Id"]);
                Assert.Equal("parent-1", (string?)message["Work"]!["ParentId"]);
                // Only this job's message is deleted; the others become visible again when their
                // one-second timeout ends.
                await queue.DeleteMessageAsync(m.MessageId, m.PopReceipt);
                return;
            }
        }
        Assert.Fail("No worktoschedule message for " + jobId);
    }
}

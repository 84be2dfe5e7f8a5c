/*
 * Wraps an Azure Storage queue as a typed queue of T: objects go out as JSON, and each received
 * message is deserialized and tracked until the caller completes or fails it. The latest pop
 * receipt of every received message is kept in messageReceipts, because each visibility update or
 * delete must present the receipt returned by the most recent update. When receiving is enabled, a
 * background loop started at construction re-extends the invisibility of every message in
 * CurrentMessages each quarter of MessageInvisibilityTimeSeconds, so the message stays hidden from
 * other consumers while it is worked on. Failed or undeserializable messages are copied to an
 * optional "-fail" queue and deleted; Dispose stops the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.Core.Serialization;
using MELVENIX.One.Compute.Core.Utilities;
using MELVENIX.One.Compute.StorageLibrary.MessageQueue;
using Newtonsoft.Json;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.MessageQueue
{
    /// <summary>
    ///     This provides a strongly typed queue mechanism.
    /// </summary>
    public class AzureMessageQueue<T> : IMessageQueue<T>, IDisposable where T : class
    {
        private static readonly string LoggingSource =
            AssemblyHelper.LogSourceGenerator(typeof(AzureMessageQueue<T>));

        private const int MaxMessageCount = 32; // Message count limit set by the Azure Storage Queue

        /// <summary>
        /// Maps a queue message id to its newest pop receipt: added on receive, replaced after each
        /// successful visibility update, and removed only after a successful delete.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> messageReceipts =
            new ConcurrentDictionary<string, string>();

        // Updates and deletes each take a receipt and an update replaces it, so they run one at a
        // time: a delete never uses a receipt that an update in flight is about to invalidate.
        private readonly SemaphoreSlim receiptLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Cancelled by Dispose to end the maintenance loop.
        /// </summary>
        private CancellationTokenSource processMessagesTokenSource;
        /// <summary>
        /// Stays null when the queue was built with willReceiveMessages false, since no loop is
        /// started then.
        /// </summary>
        private Task maintainMessageInvisibilityTask;

        /// <summary>
        /// Each extension hides a message for this many seconds from the moment of the update, and
        /// the loop runs every quarter of it: 600 gives an update round every 150 seconds.
        /// </summary>
        public int MessageInvisibilityTimeSeconds { get; set; } = 600;

        /// <summary>
        /// Lookup uses the Equals and GetHashCode of T, so two equal payload objects share one
        /// entry and the later receive overwrites the earlier one.
        /// </summary>
        protected ConcurrentDictionary<T, QueueMessage> MessagesInProcess { get; } =
            new ConcurrentDictionary<T, QueueMessage>();

        /// <summary>
        /// Messages the maintenance loop keeps hidden; a HashSet is not thread-safe, so every
        /// access locks on the set itself.
        /// </summary>
        protected HashSet<QueueMessage> CurrentMessages { get; } = new HashSet<QueueMessage>();

        /// <summary>
        ///     Constructor for this helper class
        /// </summary>
        /// <param name="connectionString">Connection String to the Azure storage account.</param>
        /// <param name="queueName">Name of the queue.</param>
        /// <param name="logger">The logging object.</param>
        /// <param name="logFailedMessages">True if the failed messages should be logged.</param>
        /// <param name="willReceiveMessages">If true, the queue will allow receipt of messages.</param>
        /// <param name="createIfNotExists">If true it will attempt to create the queue if it does not exist.</param>
        public AzureMessageQueue(string connectionString,
            string queueName,
            ILogger logger,
            bool logFailedMessages = true,
            bool willReceiveMessages = true,
            bool createIfNotExists = true)
        {
            BlobClientOptions blobClientOptions = GetBlobClientOption();
            StorageAccount = new BlobServiceClient(connectionString, blobClientOptions);

            QueueClientOptions queueClientOptions = GetQueueClientOption();

            CloudQueue = new QueueClient(connectionString, queueName, queueClientOptions);
            if (createIfNotExists)
            {
                CloudQueue.CreateIfNotExists();
            }

            if (logFailedMessages)
            {
                // For a queue named "jobs" the error queue is "jobs-fail"; it exists only when
                // logFailedMessages is true.
                ErrorQueue = new QueueClient(connectionString, queueName + "-fail", queueClientOptions);
                if (createIfNotExists)
                {
                    ErrorQueue.CreateIfNotExists();
                }
            }

            // Runs last so the maintenance loop, if started, sees the queue clients already
            // assigned.
            Initialize(logger, willReceiveMessages);
        }

        public AzureMessageQueue(string sasUri,
            ILogger logger)
        {
            // This path creates no error queue and no blob client and does not create the queue;
            // receiving, and so the maintenance loop, is always enabled.
            CloudQueue = new QueueClient(new Uri(sasUri), GetQueueClientOption());
            Initialize(logger);
        }

        public JsonSerializerSettings MessageSerializerSettings { get; set; }

        protected ILogger Logger { get; private set; }

        protected QueueClient CloudQueue { get; }

        protected QueueClient ErrorQueue { get; }

        protected BlobServiceClient StorageAccount { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Call this to delete the queue.
        /// </summary>
        public void DeleteQueue()
        {
            CloudQueue.DeleteIfExists();
            ErrorQueue?.DeleteIfExists();
        }

        public virtual async Task SendMessage(T message, TimeSpan? lifeTime = null)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            try
            {
                // IMPORTANT - Use of TypeNameHandling.Auto allows deserialization into sub-types.
                string serializedMessage = JsonConvert.SerializeObject(message, typeof(T), MessageSerializerSettings);
                await SendMessageInternalAsync(serializedMessage, lifeTime).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                await Logger.LogErrorAsync(LoggingSource, e.Message).ConfigureAwait(false);
                throw;
            }
        }

        public virtual async Task<IEnumerable<T>> PeekMessages(int messageCount)
        {
            // Only the upper bound is checked here; other counts go to the service as given.
            if (messageCount > MaxMessageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(messageCount), $"The maximum number of messages to peek is {MaxMessageCount}.");
            }

            Response<PeekedMessage[]> peekMessagesResponse = await CloudQueue.PeekMessagesAsync(messageCount);
            PeekedMessage[] messages = peekMessagesResponse.Value;
            // Select is deferred, so each payload is deserialized, and any error thrown, only when
            // the caller enumerates the result; peeking neither hides messages nor yields
            // receipts.
            return messages?.Select(message => JsonConvert.DeserializeObject<T>(message.MessageText, MessageSerializerSettings));
        }

        public virtual async Task<T> GetMessage()
        {
            // The default for this nullable timeout is null, so the queue's own visibility timeout
            // applies until SetMessageInvisibilityAsync extends it; an empty queue gives a null
            // message.
            Response<QueueMessage> response = await CloudQueue.ReceiveMessageAsync(visibilityTimeout: default);
            QueueMessage message = response.Value;
            if (message is null)
            {
                return null;
            }

            // The receipt must be stored before the invisibility update, which looks it up by
            // message id.
            UpdateReceipt(message);

            // If this update throws, the message is not yet in CurrentMessages, so the maintenance
            // loop leaves it alone and it reappears when its visibility timeout ends; the
            // exception reaches the caller because it is outside the try below.
            await SetMessageInvisibilityAsync(message).ConfigureAwait(false);
            // Added only after the first extension succeeded, so from here on the maintenance loop
            // keeps the message hidden.
            lock (CurrentMessages)
            {
                CurrentMessages.Add(message);
            }

            try
            {
                T messageObject = JsonConvert.DeserializeObject<T>(message.MessageText, MessageSerializerSettings);

                // A payload such as the JSON literal null deserializes to null and is treated as a
                // failure.
                if (messageObject is null)
                {
                    throw new ApplicationException(
                        $@"Unable to deserialize the message ({message.MessageId}) payload ({message.MessageText})");
                }

                MessagesInProcess[messageObject] = message;
                return messageObject;
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
                lock (CurrentMessages)
                {
                    // Dropped first so the maintenance loop stops extending a message that is
                    // about to be deleted.
                    CurrentMessages.Remove(message);
                }

                Task logTask = Logger.LogErrorAsync(LoggingSource, exc.Message);
                // Logging, copying to the error queue and deleting run concurrently; with no error
                // queue a completed task takes its place in WhenAll.
                Task<Response<SendReceipt>> failedMessage = ErrorQueue?.SendMessageAsync(message.MessageText);
                Task<Response> removingMessage = DeleteMessageAsync(message);

                await Task.WhenAll(logTask, failedMessage ?? Task.CompletedTask, removingMessage).ConfigureAwait(false);
                // The caller gets null both here and for an empty queue, so the two cases look
                // alike.
                return null;
            }
        }

        public async Task CompleteMessage(T jobMessage)
        {
            // A payload never received through GetMessage, or already completed or failed, is
            // ignored.
            if (!MessagesInProcess.TryGetValue(jobMessage, out QueueMessage message))
            {
                return;
            }

            // Removed before the delete so the loop does not extend a message being deleted;
            // receiptLock orders any update already in flight before the delete.
            lock (CurrentMessages)
            {
                if (CurrentMessages.Contains(message))
                {
                    CurrentMessages.Remove(message);
                }
            }

            await DeleteMessageAsync(message).ConfigureAwait(false);
            // The entry is removed only after the delete returns, so if it throws, CompleteMessage
            // can be called again for the same payload.
            MessagesInProcess.TryRemove(jobMessage, out _);
        }

        public async Task FailMessage(T jobMessage, string error)
        {
            if (!MessagesInProcess.ContainsKey(jobMessage))
            {
                return;
            }

            Trace.WriteLine(error);
            Task logTask = Logger.LogErrorAsync(LoggingSource, error);

            // Read after the ContainsKey check; a concurrent CompleteMessage removing the entry in
            // between would make this indexer throw.
            QueueMessage queueMessage = MessagesInProcess[jobMessage];
            lock (CurrentMessages)
            {
                if (CurrentMessages.Contains(queueMessage))
                {
                    CurrentMessages.Remove(queueMessage);
                }
            }

            // As in GetMessage, the copy to the error queue, the delete and the log run together
            // and are awaited as one.
            Task<Response<SendReceipt>> failedMessage = ErrorQueue?.SendMessageAsync(queueMessage.MessageText);
            Task<Response> removingMessage = DeleteMessageAsync(queueMessage);
            await Task.WhenAll(logTask, failedMessage ?? Task.CompletedTask, removingMessage).ConfigureAwait(false);
            MessagesInProcess.TryRemove(jobMessage, out _);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling wakes the pending Delay, after which the loop sees the token and
                // exits; the following wait blocks until the loop's current round finishes.
                processMessagesTokenSource.Cancel();
                try
                {
                    maintainMessageInvisibilityTask?.GetAwaiter().GetResult();
                }
                catch (TaskCanceledException)
                {
                    // ignore
                }
                catch (OperationCanceledException)
                {
                    // ignore
                }
            }
        }

        protected async Task SendMessageInternalAsync(string messageText, TimeSpan? lifeTime)
        {
            // The null argument is the visibility timeout, so the message is visible at once; a
            // null lifeTime leaves the time-to-live to the service.
            await CloudQueue.SendMessageAsync(messageText, null, lifeTime);
        }

        protected async Task SetMessageInvisibilityAsync(QueueMessage message)
        {
            string messageId = message.MessageId;

            await receiptLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // first we get the message's receipt
                if (messageReceipts.TryGetValue(messageId, out string receipt))
                {
                    // now we can "update" it at the Azure Storage Queue
                    string queueName = CloudQueue.Name;
                    Response<UpdateReceipt> response;
                    try
                    {
                        // No new text is passed; the timeout counts from now, so each call
                        // restarts the hidden period rather than adding to it.
                        response = await CloudQueue.UpdateMessageAsync(messageId, receipt, (string)null, 
                            TimeSpan.FromSeconds(MessageInvisibilityTimeSeconds));
                    }
                    catch (Exception ex)
                    {
                        var errorMessage = $"Updating message ({messageId}) in queue ({queueName}) failed";
                        await Logger.LogErrorAsync(LoggingSource, $"{errorMessage}: {ex.Message}").ConfigureAwait(false);
                        // The stored receipt stays as it was, and callers see an
                        // InvalidOperationException carrying the original error.
                        throw new InvalidOperationException(errorMessage, ex);
                    }

                    UpdateReceipt updatedReceipt = response.Value;

                    if (updatedReceipt is null)
                    {
                        await Logger.LogWarningAsync(
                            LoggingSource,
                            $"Message ({messageId}) in queue '{queueName}' could not be updated, so update of receipt was skipped...").ConfigureAwait(false);
                    }
                    else
                    {
                        // From now on only this new receipt is accepted by the queue for this
                        // message, which is why it replaces the old one under the lock.
                        UpdateReceipt(messageId, updatedReceipt.PopReceipt);
                    }
                }
                else
                {
                    // Happens when a delete removed the receipt after the maintenance loop had
                    // already taken its snapshot of CurrentMessages.
                    await Logger.LogWarningAsync(
                        LoggingSource,
                        $"Message ({messageId}) receipt could not be located, so update (of visibility) was skipped...").ConfigureAwait(false);
                }
            }
            finally
            {
                receiptLock.Release();
            }
        }

        protected async Task<Response> DeleteMessageAsync(QueueMessage message)
        {
            await receiptLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // we need the message receipt to remove the message from the queue
                if (messageReceipts.TryGetValue(message.MessageId, out string receipt))
                {
                    // The stored receipt is dropped only after the delete call succeeds, so a failed
                    // delete can be retried through this method.
                    await Logger.LogInformationAsync(LoggingSource, $"Message ({message.MessageId}) deleted from queue");
                    // If this call throws, the stored receipt is untouched and the exception
                    // passes out through the finally that releases the lock.
                    Response response = await CloudQueue.DeleteMessageAsync(message.MessageId, receipt);
                    DeleteReceipt(message.MessageId);
                    return response;
                }

                await Logger.LogWarningAsync(
                    LoggingSource,
                    $"Message ({message.MessageId}) receipt could not be located, so deletion was skipped...").ConfigureAwait(false);

                // Null here means nothing was deleted; callers awaiting it through Task.WhenAll do
                // not inspect the value.
                return null;
            }
            finally
            {
                receiptLock.Release();
            }
        }

        /// <summary>
        ///     Even though Azure will give you a random popReceipt with each request, we will keep track of them.
        ///     This allows us to update the visibility of the queue.
        /// </summary>
        /// <param name="message">The recently received message (the popReceipt is updated on every queue request)</param>
        protected void UpdateReceipt(QueueMessage message)
        {
            UpdateReceipt(message.MessageId, message.PopReceipt);
        }

        private static QueueClientOptions GetQueueClientOption()
        {
            QueueClientOptions queueClientOptions = new(QueueClientOptions.ServiceVersion.V2026_06_06);
            // Retries are exponential from a one-second base delay, at most five times, using the
            // constants in StorageOptions.
            queueClientOptions.Retry.Delay = TimeSpan.FromSeconds(StorageOptions.DelaySeconds);
            queueClientOptions.Retry.MaxRetries = StorageOptions.MaxRetries;
            queueClientOptions.Retry.Mode = StorageOptions.Mode;

            return queueClientOptions;
        }

        private static BlobClientOptions GetBlobClientOption()
        {
            BlobClientOptions blobClientOptions = new (BlobClientOptions.ServiceVersion.V2026_06_06);
            blobClientOptions.Retry.Delay = TimeSpan.FromSeconds(StorageOptions.DelaySeconds);
            blobClientOptions.Retry.MaxRetries = StorageOptions.MaxRetries;
            blobClientOptions.Retry.Mode = StorageOptions.Mode;

            return blobClientOptions;
        }

        private void Initialize(ILogger logger, bool willReceiveMessages = true)
        {
            // With TypeNameHandling.Auto a type name is written only when the runtime type differs
            // from the declared T, and the binder decides which names are accepted on reading.
            MessageSerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new MelvenixPrefixJsonSerializationBinder()
            };

            // A null logger throws here, after the settings are assigned but before the loop is
            // started.
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            processMessagesTokenSource = new CancellationTokenSource();

            if (willReceiveMessages)
            {
                // Started without awaiting; it runs in the background until Dispose cancels the
                // token.
                maintainMessageInvisibilityTask = MaintainMessageInvisibilityAsync(processMessagesTokenSource.Token);
            }
        }

        /// <summary>
        ///     Stores the popReceipt of a message - note that the popReceipt changes with each Azure Storage queue request.
        /// </summary>
        /// <param name="messageId">The message identification property.</param>
        /// <param name="popReceipt">The receipt to be updated.</param>
        private void UpdateReceipt(string messageId, string popReceipt)
        {
            // The indexer adds or overwrites, so a repeated receive of the same id keeps only the
            // latest receipt.
            messageReceipts[messageId] = popReceipt;
        }

        private void DeleteReceipt(string messageId)
        {
            // Missing receipts are only logged, so deleting twice does not throw.
            if (!messageReceipts.TryRemove(messageId, out _))
            {
                Logger.LogWarning(
                    LoggingSource,
                    $"Message ({messageId}) receipt could not be located, so delete of receipt was skipped...");
            }
        }

        /// <summary>
        ///     Extends the time for which the messages are invisible (default time is from the queue's visibility timeout).
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The <see cref="Task" /> of extending messages' invisibility.</returns>
        private async Task MaintainMessageInvisibilityAsync(CancellationToken cancellationToken)
        {
            // Starting from now makes the first round wait a full quarter interval after
            // construction.
            DateTime lastUpdateTime = DateTime.UtcNow;
            while (!cancellationToken.IsCancellationRequested)
            {
                await Delay(lastUpdateTime, cancellationToken).ConfigureAwait(false);

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // store the time the messages are getting updated
                lastUpdateTime = DateTime.UtcNow;

                QueueMessage[] messages;
                lock (CurrentMessages)
                {
                    // The snapshot lets the lock be released before any network call, and messages
                    // added later are picked up next round.
                    messages = CurrentMessages.ToArray();
                }

                var work = new List<Task>();
                foreach (QueueMessage currentMessage in messages)
                {
                    // The wrapper absorbs each failure, so one bad message neither faults WhenAll
                    // nor ends the loop.
                    work.Add(UpdateMessageInvisibilitySafelyAsync(currentMessage));
                }

                // Waiting for every update before the next Delay keeps rounds from overlapping.
                await Task.WhenAll(work).ConfigureAwait(false);
            }
        }

        private async Task UpdateMessageInvisibilitySafelyAsync(QueueMessage message)
        {
            try
            {
                await SetMessageInvisibilityAsync(message).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                Trace.WriteLine($@"**** Failed to update the message visibility time for message ({message}).");
                Trace.WriteLine(exc);
                await Logger.LogWarningAsync(LoggingSource, "Failed to update message visibility: " + exc.Message).ConfigureAwait(false);
            }
        }

        private async Task Delay(DateTime lastMessageUpdateTime, CancellationToken cancellationToken)
        {
            // Dividing by 4.0 keeps fractions: 10 seconds gives a 2.5-second interval instead of
            // 2.
            TimeSpan idleTimeBeforeUpdate = TimeSpan.FromSeconds(MessageInvisibilityTimeSeconds / 4.0);
            TimeSpan timeFromLastUpdate = DateTime.UtcNow - lastMessageUpdateTime;
            // If the last round started 40 seconds ago with a 150-second interval, the wait is 110
            // seconds; if a round took longer than the interval, the next starts at once.
            if (timeFromLastUpdate < idleTimeBeforeUpdate)
            {
                try
                {
                    // Cancellation is swallowed here and the loop's own token check then ends it.
                    await Task.Delay(idleTimeBeforeUpdate - timeFromLastUpdate, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // we want to stop no matter if since this was the last step in the loop
                }
            }
        }

        private static class StorageOptions
        {
            public const int DelaySeconds = 1;
            public const int MaxRetries = 5;
            public const RetryMode Mode = RetryMode.Exponential;
        }
    }
}

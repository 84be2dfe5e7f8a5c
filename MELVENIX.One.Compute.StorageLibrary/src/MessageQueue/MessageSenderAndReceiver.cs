namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue
{
    using System;
    using System.Collections.Generic;
    using System.Composition;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using MELVENIX.One.Compute.Core.Messages;
    using MELVENIX.One.Compute.Core.ServiceContracts;
    using MELVENIX.One.Compute.Core.Utilities;
    using MELVENIX.One.Compute.StorageLibrary.Factory;

    /// <summary>
    /// A helper that handles communication with a message queue.
    /// </summary>
    [Export(typeof(IMessageSender))]
    [Export(typeof(IMessageReceiver))]
    [Shared]
    public class MessageSenderAndReceiver : IMessageSender, IMessageReceiver, IMessageSenderInitialization, IMessageSender<ScheduleWorkMessage>
    {
        private static readonly string LoggingSource = AssemblyHelper.LogSourceGenerator(typeof(MessageSenderAndReceiver));

        private readonly Dictionary<(string, Type), object> messageQueues;
        private readonly ILogger logger;
        private readonly bool createQueueIfNotExists;
        private IStorageServiceFactory storageServiceFactory;
        private string jobId;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageSenderAndReceiver"/> class.
        /// Construct the MessageHandler.
        /// </summary>
        [ImportingConstructor]
        public MessageSenderAndReceiver(ILogger logger)
        {
            // Queues are never created on demand here; they must already exist.
            this.createQueueIfNotExists = false;
            this.logger = logger;
            this.messageQueues = new Dictionary<(string, Type), object>();
        }

        /// <summary>
        /// Send the message async.
        /// </summary>
        /// <typeparam name="T">The type of data to send.</typeparam>
        /// <param name="messageQueue">The message queue name.</param>
        /// <param name="message">The message to send.</param>
        /// <returns>A <see cref="Task"/> object.</returns>
        public virtual async Task SendMessageAsync<T>(string messageQueue, T message)
            where T : class
        {
            try
            {
                // The queue name depends on the job id, so SetJobId must be called before sending
                // for the message to reach the job's queue.
                var queueName = MessageQueueHelper.GetJobMessageQueueName(messageQueue, this.jobId);

                // We only check for the queueName to be greater than 58 as it is required
                // By the C# API,even when we are using the queue only to send messages.
                if (queueName.Length > 58)
                {
                    throw new ArgumentException($"The queue name {queueName} is too long. It must contain less than 59 characters.");
                }

                // Send queues are created per call and not cached, unlike the receiving queues in
                // GetMessageQueue.
                var queue = this.storageServiceFactory.CreateMessageQueue<T>(queueName, this.createQueueIfNotExists, false);
                try
                {
                    await queue.SendMessage(message);
                }
                finally
                {
                    if (queue is IDisposable disposableWriter)
                    {
                        disposableWriter.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                await this.logger.LogErrorAsync(LoggingSource, ex.Message);
                // The error is traced and logged, then rethrown unchanged so callers still see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Get the message async.
        /// </summary>
        /// <typeparam name="T">The type of data to receive.</typeparam>
        /// <param name="messageQueue">The message queue name.</param>
        /// <returns>A <see cref="Task"/> object.</returns>
        public virtual async Task<T> GetMessageAsync<T>(string messageQueue)
            where T : class
        {
            try
            {
                // Receiving queues are cached, so later Complete and Fail calls reach the same
                // queue instance that returned the message.
                var queue = this.GetMessageQueue<T>(messageQueue, true);
                return await queue.GetMessage();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                await this.logger.LogErrorAsync(LoggingSource, ex.Message);
                throw;
            }
        }

        public async Task CompleteMessageAsync<T>(string messageQueue, T message)
            where T : class
        {
            try
            {
                var queue = this.GetMessageQueue<T>(messageQueue, true);
                await queue.CompleteMessage(message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                await this.logger.LogErrorAsync(LoggingSource, ex.Message);
                throw;
            }
        }

        public async Task FailMessageAsync<T>(string messageQueue, T message, string error)
            where T : class
        {
            try
            {
                var queue = this.GetMessageQueue<T>(messageQueue, true);
                await queue.FailMessage(message, error);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                await this.logger.LogErrorAsync(LoggingSource, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Must be called before any send or receive; every queue is created through this factory.
        /// </summary>
        public void SetStorageService(IStorageServiceFactory storageServiceFactory)
        {
            this.storageServiceFactory = storageServiceFactory;
        }

        /// <summary>
        /// Sends a scheduling message.
        /// </summary>
        /// <param name="messageQueue">The name of the message queue to use.</param>
        /// <param name="message">The scheduling message.</param>
        /// <returns>A task.</returns>
        public async Task SendMessageAsync(string messageQueue, ScheduleWorkMessage message)
        {
            await this.SendMessageAsync<ScheduleWorkMessage>(messageQueue, message);
        }

        /// <summary>
        /// Set the job id.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        public void SetJobId(string jobId)
        {
            // Changing the job id later does not clear cached queues; names for the new job simply
            // form new cache keys.
            this.jobId = jobId;
        }

        private IMessageQueue<T> GetMessageQueue<T>(string messageQueue, bool willReceiveMessages = true)
            where T : class
        {
            var queueName = MessageQueueHelper.GetJobMessageQueueName(messageQueue, this.jobId);

            IMessageQueue<T> queue;
            // Entries are keyed by name and message type, so each type gets its own queue
            // instance; the class is exported as a shared instance, so the cache is locked.
            lock (this.messageQueues)
            {
                if (this.messageQueues.TryGetValue((queueName, typeof(T)), out var cachedQueue))
                {
                    queue = cachedQueue as IMessageQueue<T>;
                }
                else
                {
                    queue = this.storageServiceFactory.CreateMessageQueue<T>(queueName, this.createQueueIfNotExists, willReceiveMessages);
                    this.messageQueues[(queueName, typeof(T))] = queue;
                }
            }

            return queue;
        }
    }
}

/*
 * Sends one typed message to a named queue by building a short-lived AzureMessageQueue per call,
 * logging and rethrowing any failure.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.Core.Utilities;
using MELVENIX.One.Compute.StorageLibrary.MessageQueue;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.MessageQueue
{
    public class AzureMessageSender<T> : IMessageSender<T>
        where T: class
    {
        private static readonly string LoggingSource =
            AssemblyHelper.LogSourceGenerator(typeof(AzureMessageSender<T>));

        private readonly string connectionString;
        private readonly ILogger logger;

        public AzureMessageSender(string connectionString, ILogger logger)
        {
            this.connectionString = connectionString;
            this.logger = logger;
        }

        public virtual async Task SendMessageAsync(string messageQueue, T message)
        {
            try
            {
                // Receiving is off, so no maintenance loop starts; queue creation is left at its
                // default, so the queue and its "-fail" queue are created if absent on every call.
                using var queue = new AzureMessageQueue<T>(connectionString, messageQueue, logger, true, false);
                await queue.SendMessage(message);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                await logger.LogErrorAsync(LoggingSource, e.Message);
                throw;
            }
        }
    }
}

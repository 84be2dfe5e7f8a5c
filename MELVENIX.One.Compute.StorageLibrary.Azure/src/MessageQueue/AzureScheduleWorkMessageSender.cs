/*
 * Sends a schedule-work message through the base sender and then records its job id and work id as
 * a row in the work-to-schedule table.
 */
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.Messages;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.StorageLibrary.Azure.Account;
using MELVENIX.One.Compute.StorageLibrary.Azure.Table;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableEntityAdapters;
using MELVENIX.One.Compute.StorageLibrary.Entities;
using MELVENIX.One.Compute.StorageLibrary.Table;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.MessageQueue
{
    public class AzureScheduleWorkMessageSender : AzureMessageSender<ScheduleWorkMessage>
    {
        private readonly AzureStorageTableHelper<ScheduleWorkToAzureStorageTableEntityAdapter> workToScheduleTable;
        
        public AzureScheduleWorkMessageSender(string connectionString, ILogger logger)
            : base(connectionString, logger)
        {
            workToScheduleTable =
                new AzureStorageTableHelper<ScheduleWorkToAzureStorageTableEntityAdapter>(TableConstants.WorkToScheduleTable,
                    new AccountInfo(connectionString));
        }

        public override async Task SendMessageAsync(string messageQueue, ScheduleWorkMessage message)
        {
            // The row is written only after the send succeeds; if the send throws, the exception
            // leaves the method before the table is touched.
            await base.SendMessageAsync(messageQueue, message);
            var entity = new ScheduleWorkToAzureStorageTableEntityAdapter(new ScheduleWorkEntity
            {
                JobId = message.JobId,
                TaskId = message.Work.Id
            });
            // If this add fails, the message has already been queued and stays there without a
            // matching row.
            await workToScheduleTable.AddAsync(entity);
        }
    }
}

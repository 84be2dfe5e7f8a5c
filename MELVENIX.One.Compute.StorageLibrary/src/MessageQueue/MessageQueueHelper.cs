namespace MELVENIX.One.Compute.StorageLibrary.MessageQueue
{
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This is a static helper that helps to access and create messages queues.
    /// </summary>
    public static class MessageQueueHelper
    {
        /// <summary>
        /// Produces message queue that arejob dependent.
        /// </summary>
        /// <param name="messageQueue">The name of the queue.</param>
        /// <param name="jobId">The job id.</param>
        /// <returns>A valid job dependent queue name.</returns>
        public static string GetJobMessageQueueName(string messageQueue, string jobId)
        {
            // Job id is appended after a dash and everything is lowercased; a null jobId just adds
            // nothing after the dash.
            var completedMessageQueueName = (messageQueue + "-" + jobId).ToLower();

            // Replace unwanted characters
            completedMessageQueueName = Regex.Replace(completedMessageQueueName, "[^0-9a-z-]+", string.Empty);
            // Runs of dashes are collapsed and leading and trailing dashes trimmed, so
            // "Work--Queue" with job "-1-" gives "work-queue-1".
            completedMessageQueueName = Regex.Replace(completedMessageQueueName, "[-]+", "-");
            completedMessageQueueName = completedMessageQueueName.TrimStart('-');
            // The name is capped at 63 characters before the trailing dashes are trimmed, so the
            // cut cannot leave one.
            completedMessageQueueName = completedMessageQueueName.Substring(0, Math.Min(completedMessageQueueName.Length, 63));
            completedMessageQueueName = completedMessageQueueName.TrimEnd('-');

            // If the job id is not a guid, fix it to also be valid
            if (completedMessageQueueName.Length < 3)
            {
                // A name shorter than 3 characters is replaced by a random GUID, so each such call
                // yields a different queue name.
                completedMessageQueueName = Guid.NewGuid().ToString();
            }

            return completedMessageQueueName;
        }
    }
}

namespace MELVENIX.One.Compute.StorageLibrary.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// A helper class for logging.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Starts at Verbose, so everything passes until MaxLogLevel is lowered.
        /// </summary>
        private static readonly TraceSwitch LogLevelSwitch = new TraceSwitch("LogLevelSwitch", "Global log switch") { Level = TraceLevel.Verbose };

        /// <summary>
        /// Gets or sets a value indicating the max log level.
        /// </summary>
        public static TraceLevel MaxLogLevel
        {
            get
            {
                return LogHelper.LogLevelSwitch.Level;
            }

            set
            {
                LogHelper.LogLevelSwitch.Level = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to give timestamps in local time zone or UTC time.
        /// </summary>
        public static bool GiveTimeStampsInLocalTimeZone
        {
            get
            {
                return LoggingTimeZone.Equals(TimeZoneInfo.Local);
            }

            set
            {
                // Only local or UTC can be selected; anything set to false returns to UTC.
                LoggingTimeZone = value ? TimeZoneInfo.Local : TimeZoneInfo.Utc;
            }
        }

        /// <summary>
        /// Gets or sets the log timezone.
        /// </summary>
        private static TimeZoneInfo LoggingTimeZone { get; set; } = TimeZoneInfo.Utc;

        private static bool GiveTimeStampsInUtcTimeZone
        {
            get
            {
                return LoggingTimeZone.Equals(TimeZoneInfo.Utc);
            }
        }

        /// <summary>
        /// Get the timestamp string for now.
        /// </summary>
        /// <returns>A hh:mm:ss time stamp in either UTC or local terms.</returns>
        public static string GetTimestamp()
        {
            // UTC stamps carry a " GMT" suffix, local ones none, for example "14:05:09 GMT" versus
            // "15:05:09".
            return GiveTimeStampsInUtcTimeZone ?
                    string.Format("{0:HH:mm:ss} GMT", DateTime.UtcNow) :
                    string.Format("{0:HH:mm:ss}", TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, LoggingTimeZone));
        }

        /// <summary>
        /// Get a timestamped source prefix string.
        /// </summary>
        /// <param name="source">The source of the log.</param>
        /// <returns>Composition of timestamp + tab + source + ": tab.</returns>
        public static string GetLogPrefix(string source)
        {
            return GetTimestamp() + "\t" + source + ":\t";
        }

        /// <summary>
        /// Check whether the given log level is lower or equal to the maximum log level.
        /// </summary>
        /// <param name="level">The trace/log level.</param>
        /// <returns>True if the log switch for the current log level is on, false otherwise.</returns>
        public static bool ShouldLog(TraceLevel level)
        {
            // TraceLevel grows with verbosity (Error 1, Warning 2, Info 3), so with MaxLogLevel
            // Warning errors and warnings pass and Info does not.
            return level <= LogHelper.MaxLogLevel;
        }
    }
}

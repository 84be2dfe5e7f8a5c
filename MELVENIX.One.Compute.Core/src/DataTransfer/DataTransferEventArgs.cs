/*
 * Describes one data-transfer event: the source and destination as untyped objects, start and end
 * timestamps, and an exception that stays null unless one is passed in.
 */
using System;

namespace MELVENIX.One.Compute.Core.DataTransfer {
    public class DataTransferEventArgs : EventArgs {
        public DataTransferEventArgs(object source, object destination, DateTime startTime, DateTime endTime, Exception exception = null) {
            Source = source;
            Destination = destination;
            StartTime = startTime;
            EndTime = endTime;
            Exception = exception;
        }

        public object Source { get; }

        public object Destination { get; }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }

        public Exception Exception { get; }
    }
}

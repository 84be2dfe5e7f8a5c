/*
 * Pairs an array of job property snapshots with a continuation token string; it has no behavior.
 */
namespace MELVENIX.One.Compute.Core.JobProperties
{
    public class JobPropertiesSegment
    {
        public JobProperties[] JobProperties { get; set; }

        public string ContinuationToken { get; set; }
    }
}

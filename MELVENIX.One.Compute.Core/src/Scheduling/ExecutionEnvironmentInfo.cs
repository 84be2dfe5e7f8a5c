/*
 * Describes where execution runs: the operating system family and whether it is containerized.
 */
namespace MELVENIX.One.Compute.Core.Scheduling;

public class ExecutionEnvironmentInfo
{
    public OsFamilies OsFamily { get; set; }
    public bool IsContainerized { get; set; }
}

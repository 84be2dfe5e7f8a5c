/*
 * The two operating system families the scheduling code distinguishes.
 */
namespace MELVENIX.One.Compute.Core.Scheduling
{
    public enum OsFamilies
    {
        Windows,
        Linux
    }
}

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// Storage details of a work item, as the platform client returns them.
    /// </summary>
    public class WorkItemStorageInfo
    {
    }
}

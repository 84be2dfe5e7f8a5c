namespace MELVENIX.One.Compute.Core.ApplicationInfo
{
    /// <summary>
    /// Kind of executable an application version runs.
    /// </summary>
    public enum ExecutableTypes
    {
        // The application executable type is not defined.
        Unknown,
        // The application executable is One Compute application.
        OneComputeApplication,
        // The application executable is a regular executable application.
        Application
    }
}

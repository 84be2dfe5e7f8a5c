namespace MELVENIX.One.Compute.StorageLibrary.Settings
{
    /// <summary>
    /// A base class for settings based on command line arguments.
    /// </summary>
    public class CommandLineSettings
    {
        /// <summary>
        /// Gets or sets the command line arguments.
        /// </summary>
        public string[] CommandLineArguments { get; internal set; }
    }
}

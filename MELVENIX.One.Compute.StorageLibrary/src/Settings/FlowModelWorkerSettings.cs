namespace MELVENIX.One.Compute.StorageLibrary.Settings
{
    using System.Diagnostics;
    using MELVENIX.One.Compute.Core.Settings;

    /// <summary>
    /// A settings class for Flow Model Worker.
    /// </summary>
    public class FlowModelWorkerSettings : CommandLineSettings
    {
        /// <summary>
        /// Gets or sets the path to the worker.
        /// </summary>
        [ApplicationSetting]
        public string WorkerPath { get; set; }

        /// <summary>
        /// Gets or sets the filename (without path) of the assembly containing main().
        /// </summary>
        [ApplicationSetting]
        public string WorkerAssemblyFileName { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        [ApplicationSetting]
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the job id.
        /// </summary>
        [ApplicationSetting]
        public string JobId { get; set; }

        /// <summary>
        /// Gets or sets the parent work item id.
        /// </summary>
        [ApplicationSetting]
        public string ParentWorkItemId { get; set; }

        /// <summary>
        /// Gets or sets the work item id.
        /// </summary>
        [ApplicationSetting]
        public string WorkItemId { get; set; }

        /// <summary>
        /// Gets or sets the batch number.
        /// </summary>
        [ApplicationSetting]
        public int BatchNumber { get; set; }

        /// <summary>
        /// Gets or sets the connection string to use instead of the EnvironmentDefaultStorageConnectionString, i.e. local account storage instead.
        /// </summary>
        [ApplicationSetting]
        public string OverrideEnvironmentDefaultStorageConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the connection string to use instead of the EnvironmentDefaultGlobalStorageConnectionString.
        /// </summary>
        [ApplicationSetting]
        public string OverrideEnvironmentDefaultGlobalStorageConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the application folder name (e.g. "ISSC19-OneJacket").
        /// </summary>
        [ApplicationSetting]
        public string Application { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether we should launch a debugger.
        /// </summary>
        [ApplicationSetting]
        public bool LaunchDebugger { get; set; }

        /// <summary>
        /// Gets or sets the telemetry service instrumentation key.
        /// </summary>
        [ApplicationSetting]
        public string TelemetryInstrumentationKey { get; set; }

        /// <summary>
        /// Gets or sets the environment in which Worker is running, for example Development, Production.
        /// </summary>
        [ApplicationSetting]
        public string Environment { get; set; }

        /// <summary>
        /// Gets or sets the access token of the storage to use for downloading the app.
        /// </summary>
        [ApplicationSetting]
        public string WorkerStorageAccessToken { get; set; }

        /// <summary>
        /// Gets or sets the Worker version.
        /// </summary>
        [ApplicationSetting]
        public string WorkerVersion { get; set; }

        /// <summary>
        /// Gets or sets the maximum log level. By default it's Info.
        /// </summary>
        [ApplicationSetting]
        public int MaxLogLevel { get; set; } = (int)TraceLevel.Info;

        /// <summary>
        /// Gets or sets the Web.API base address.
        /// </summary>
        [ApplicationSetting]
        public string WebApiBaseAddress { get; set; }
    }
}

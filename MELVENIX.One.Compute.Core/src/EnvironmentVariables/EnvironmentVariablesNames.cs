/*
 * Holds environment variable names as compile-time constants, so every caller shares one spelling
 * of each name.
 */
namespace MELVENIX.One.Compute.Core.EnvironmentVariables {
    public static class EnvironmentVariablesNames {
        /// <summary>
        /// Each name equals its own identifier text.
        /// </summary>
        public const string OneComputeStorageConnectionString = nameof(OneComputeStorageConnectionString);
        /// <summary>
        /// Renaming a constant here also changes the variable name it stands for.
        /// </summary>
        public const string GlobalStorageConnectionString = nameof(GlobalStorageConnectionString);
        public const string OneComputeApplicationRepositoryUrl = nameof(OneComputeApplicationRepositoryUrl);
    }
}

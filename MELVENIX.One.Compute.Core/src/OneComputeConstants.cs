/*
 * Shared string constants grouped by area: aliases, file system names, environment variable names
 * and worker execution environments.
 */
namespace MELVENIX.One.Compute.Core {
    public static class OneComputeConstants {
        public static class Aliases {
            public const string JobPreparationWorkAlias = "jobpreparation";
        }

        public static class FileSystem {
            /// <summary>
            /// Reuses the job preparation alias, so the shared folder name and the alias are always
            /// the same string.
            /// </summary>
            public const string JobSharedFolderName = Aliases.JobPreparationWorkAlias;
        }

        public static class Environment {
            public const string JobSharedFolderEnvironmentVariable = "OC_SHARED_FOLDER";
        }

        public static class WorkerExecutionEnvironments {
            public const string Local = "local";
            public const string AzBatch = "azbatch";
        }
    }
}

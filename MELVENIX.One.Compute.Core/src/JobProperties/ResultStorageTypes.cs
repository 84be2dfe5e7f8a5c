using System;

namespace MELVENIX.One.Compute.Core.JobProperties {
    /// <summary>
    /// Flags which indicate results storage type.
    /// UserContainer - indicates that results are stored in user container.
    /// ResultLake - indicates that results are stored in result lake.
    /// </summary>
    [Flags]
    public enum ResultStorageTypes {
        /// <summary>
        /// Flags type; values combine, so both storage kinds together are 3.
        /// </summary>
        Unknown = 0,
        UserContainer = 1,
        ResultLake = 2
    }
}

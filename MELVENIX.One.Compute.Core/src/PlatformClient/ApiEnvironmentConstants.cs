/*
 * Defaults for reaching the service registry tenant: tenant name, tenant id, audience and scope.
 */
namespace MELVENIX.One.Compute.Core.PlatformClient
{
    public static class ApiEnvironmentConstants
    {
        /// <summary>
        /// nameof makes the value equal to the constant's own name.
        /// </summary>
        public const string OneComputeServiceRegistryTenant = nameof(OneComputeServiceRegistryTenant);

        public const string DefaultOneComputeServiceRegistryTenantName = "servicetenant.example";
        public const string DefaultOneComputeServiceRegistryTenantId = "00000000-0000-0000-0000-000000000000";
        public const string DefaultOneComputeServiceRegistryAudience = "api://00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// The scope is derived by appending /.default to the audience.
        /// </summary>
        public const string DefaultOneComputeServiceRegistryScope = DefaultOneComputeServiceRegistryAudience + "/.default";
    }
}

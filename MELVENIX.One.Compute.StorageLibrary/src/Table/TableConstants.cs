/*
 * Holds the table names used across the storage library in one place, so every service refers to
 * the same table. The values mix PascalCase and lowercase spellings, so reuse these constants
 * rather than retyping a name.
 */
namespace MELVENIX.One.Compute.StorageLibrary.Table;

public static class TableConstants
{
    public const string TaskStatusInfoTable = "WorkItemStatus";
    public const string JobStatusInfoTable = "JobStatus";
    public const string WorkItemsTable = "workitems";
    public const string WorkItemResultsTable = "workitemresults";
    public const string JobPropertiesTable = "jobproperties";
    public const string WorkItemPropertiesTable = "workitemproperties";
    public const string WorkToScheduleTable = "worktoschedule";
    public const string MessagesTable = "messages";
    public const string AccountCreditBalanceTable = "AccountCreditBalance";
    public const string AccountLimitsTable = "AccountLimits";
    public const string UserTable = "User";
    public const string RolesTable = "Roles";
    public const string WorkerStorageTable = "WorkerStorage";
}

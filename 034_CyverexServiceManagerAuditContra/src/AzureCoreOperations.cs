/*
 * Defines operation-type names as const strings whose values equal their member names, covering
 * assignment, add, update, delete, restore and alert state changes.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AzureCoreOperations
    {
        public const string Update = "Update";
        public const string Assign = "Assign";
        public const string Unassign = "Unassign";
        public const string Add = "Add";
        public const string Restore = "Restore";
        public const string Delete = "Delete";
        public const string ActivateAlert = "ActivateAlert";
        public const string ResolveAlert = "ResolveAlert";
    }
}

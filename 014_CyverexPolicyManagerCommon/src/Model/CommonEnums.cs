/*
 * Plain enumerations for assignment paths and service and license item actions. None and Ignore
 * are 0, the default values.
 */
namespace Cyverex.PolicyManager.Common.Model
{
    public enum AssignmentPath
    {
        None,
        Direct,
        Gbl,
        Disabled
    }

    public enum ServiceItemAction
    {
        Ignore,
        Enable,
        Disable
    }
    public enum LicenseItemAction
    {
        Ignore,
        Assign,
        Unassign,
        Update
    }
}

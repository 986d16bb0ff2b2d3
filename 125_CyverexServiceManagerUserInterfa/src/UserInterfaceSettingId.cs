/*
 * Exposes one fixed GUID-format string as a static, read-only setting identifier.
 */
namespace Cyverex.ServiceManager.UserInterface.Contracts;

public static class UserInterfaceSettingId
{
    public static readonly string Initialconfig = "246795A5-D750-4FF8-8909-C9BDC08243FA";
}

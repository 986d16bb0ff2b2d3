namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    /// <summary>
    /// Windows security event ids handled by the converters.
    /// </summary>
    public enum EventOperation : long
    {
        ObjectAccess = 4662,
        Lock = 4740,
        Unlock = 4767,

        /// <summary>
        /// Failed logon attempt. Event with this task category is triggered on a Domain Controller when event
        /// 4771 is triggered. This also means that this event is eligible for triggering account lockout
        /// </summary>
        LogonFailed = 4625,

        /// <summary>
        /// Group and account change events filed under account management.
        /// </summary>
        AdministrativeGroupChanged = 4780,
        SecurityLocalGroupChanged = 4735,
        SecurityGlobalGroupChanged = 4737,
        UserAccountChanged = 4738,
        GroupDeleted = 4730,

        PasswordReset = 4724,
        PasswordChange = 4723,

        //https://docs.microsoft.com/en-us/previous-versions/windows/it-pro/windows-10/security/threat-protection/auditing/event-6215
        AdminChangeHistory = 6215,
    }
}

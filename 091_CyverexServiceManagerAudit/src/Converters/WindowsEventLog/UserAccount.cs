namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    /// <summary>
    /// Field names of the user account change event (4738); the converter maps each to the
    /// directory attribute it reports as modified.
    /// </summary>
    public class UserAccount
    {
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string HomeDirectory { get; set; }
        public string HomePath { get; set; }
        public string ScriptPath { get; set; }
        public string ProfilePath { get; set; }
        public string UserWorkstations { get; set; }
        public string PasswordLastSet { get; set; }
        public string AccountExpires { get; set; }
        public string PrimaryGroupId { get; set; }
        public string AllowedToDelegateTo { get; set; }
        public string OldUacValue { get; set; }
        public string NewUacValue { get; set; }
        public string UserAccountControl { get; set; }
        public string UserParameters { get; set; }
        public string SidHistory { get; set; }
        public string LogonHours { get; set; }
    }
}

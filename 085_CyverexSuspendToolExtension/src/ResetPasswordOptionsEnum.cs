namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Options in Reset password dialog
    /// </summary>
    /// <remarks>
    /// DoNotChange: Don't Change Password and Require Change At Next Logon
    /// SetToTandem: Reset Password and Require Change At Next Logon
    /// SetToSpecified: The customer-supplied Password and Require Change At Next Logon
    /// note: all these options meaning change both Password and Require Change At Next Logon
    /// </remarks>
    public enum ResetPasswordOptionsEnum
    {
        /// <summary>
        /// Option that do not change the password or logon requirement
        /// </summary>
        DoNotChange,

        /// <summary>
        /// Option that set the password with a tandem generated password and the user must change password at next logon
        /// </summary>
        SetToTandom,

        /// <summary>
        /// Option that set the password with a user's input
        /// </summary>
        SetToSpecified
    }
}

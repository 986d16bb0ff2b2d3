using System;

namespace Cyverex.PolicyManager.Common.Utils
{
    /// <summary>
    ///  Defines the available logon provider.
    /// </summary>

    public enum LogonProvider
    {
        /// <summary>
        /// The default logon provider.
        /// </summary>
        Default = 0,
        /// <summary>
        /// The WinNT35 logon provider.
        /// </summary>
        [Obsolete("This logon provider has been deprecated and should no longer be used.")]
        WINNT35 = 1,
        /// <summary>
        /// The WinNT40 logon provider.
        /// </summary>
        [Obsolete("This enumeration value is obsolete.  To use this provider, specify LogonProvider.NTLM instead.")]
        WINNT40 = 2,
        /// <summary>The NTLM logon provider.</summary>
        NTLM = 2,
        /// <summary>The WinNT50 logon provider.</summary>
        [Obsolete("This enumeration value is obsolete.  To use this provider, specify LogonProvider.Negotiate instead.")]
        WINNT50 = 3,
        /// <summary>The Negotiate logon provider.</summary>
        Negotiate = 3,
    }
}

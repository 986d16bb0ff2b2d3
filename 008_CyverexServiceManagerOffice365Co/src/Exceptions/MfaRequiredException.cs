/*
 * Logon failure that requires MFA, keeping the MSAL error next to the localized MFA message.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class MfaRequiredException : LogonFailedException
{
    public MfaRequiredException(string targetTenant, MsalError msalError, Exception inner = null)
        : base(Strings.Office_LogonFailed_Mfa, targetTenant, inner)
    {
        MsalError = msalError;
    }

    /// <summary>
    /// The caller's message is appended after the MFA text on a new line, and no inner exception is
    /// attached.
    /// </summary>
    public MfaRequiredException(string targetTenant, string message, MsalError msalError)
        : base(Strings.Office_LogonFailed_Mfa + "\r\n" + message ?? String.Empty, targetTenant, default)
    {
        MsalError = msalError;
    }

    public MsalError MsalError { get; private set; }
}

/*
 * Office logon failure that can carry the MSAL error; the first constructor leaves MsalError null.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class OfficeLogonFailedException : LogonFailedException
{
    public OfficeLogonFailedException(string message, string targetSystem, Exception inner): base(message, targetSystem, inner)
    {}

    /// <summary>
    /// The tenant comes before the message here, while the base constructor takes the message first
    /// and then the target.
    /// </summary>
    public OfficeLogonFailedException(string targetTenant, string message, MsalError msalError, Exception inner)
        : base(message, targetTenant, inner)
    {
        MsalError = msalError;
    }

    public MsalError MsalError { get; private set; }
}

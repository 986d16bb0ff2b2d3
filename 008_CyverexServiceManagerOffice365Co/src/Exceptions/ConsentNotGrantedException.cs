/*
 * Logon failure for consent that was not granted; it adds nothing to OfficeLogonFailedException
 * and passes the tenant, message, MSAL error and inner exception through.
 */
using System;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class ConsentNotGrantedException : OfficeLogonFailedException
{
    public ConsentNotGrantedException(string targetTenant, string message, MsalError msalError, Exception inner)
        : base(targetTenant, message, msalError, inner)
    { }
}

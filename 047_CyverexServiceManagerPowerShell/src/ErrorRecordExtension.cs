using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using System;
using System.Management.Automation;
using System.Net;

namespace Cyverex.ServiceManager.PowerShell
{
    /// <summary>
    /// Turns a PowerShell error record into the service's shell error. Several records of one run
    /// are chained: each new error carries the one made before it as its inner exception.
    /// </summary>
    public static class ErrorRecordExtension
    {
        public static ShellException Translate(this ErrorRecord record, Exception inner = null)
        {
            return new ShellException(
                HttpStatusCode.InternalServerError,
                record.Exception?.Message ?? record.ToString(),
                record.CategoryInfo?.Category.ToString(),
                record.CategoryInfo?.Reason,
                inner ?? record.Exception,
                record.Exception?.HResult ?? 0);
        }
    }
}

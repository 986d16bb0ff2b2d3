using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// A sign-in to a managed system failed; carries status 401 and the system (tenant, domain or host) signed in to.
/// </summary>
public class LogonFailedException : StatusCodeException
{
    public LogonFailedException(string message, string targetSystem, Exception innerException) : base(
        HttpStatusCode.Unauthorized,
        message,
        innerException)
    {
        TargetSystem = targetSystem;
    }

    public string TargetSystem { get; private set; }
}

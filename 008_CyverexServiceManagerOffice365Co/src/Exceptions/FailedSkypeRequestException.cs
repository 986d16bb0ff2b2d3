/*
 * Graph error for a failed Skype request with the given status; its localized message gets the
 * code, or the URL and then the code.
 */
using System.Net;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class FailedSkypeRequestException : MsGraphException
{
    public FailedSkypeRequestException(HttpStatusCode code)
        : base(code, string.Format(Strings.Office_SkypeRequestFailed, code))
    { }

    public FailedSkypeRequestException(HttpStatusCode code, string url)
        : base(code, string.Format(Strings.Office_SkypeRequestFailedPath, url, code))
    { }
}

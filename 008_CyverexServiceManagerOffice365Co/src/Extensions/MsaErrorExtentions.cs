/*
 * Turns an MSAL error description into a message for the user.
 */
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

public static class MsaErrorExtentions
{
    private const string AADSTS50126 = "AADSTS50126";
    /// <summary>
    /// Group 1 is the AADST code up to the first colon, and group 2 is the rest.
    /// </summary>
    private const string MatchAADSTErrorRegex = "^(AADST.+?):(.*)";
    
    public static string GetErrorMessage(this MsalError error)
    {
        if(string.IsNullOrWhiteSpace(error?.ErrorDescription))
            return null;
        
        var matches = Regex.Match(error.ErrorDescription, MatchAADSTErrorRegex);
        var groups = matches.Groups;
        if(groups?[1]?.Value == AADSTS50126)
            return Strings.Common_InvalidUsernameOrPassword;
                
        // When nothing matches this yields an empty string; only CR and LF are trimmed, so
        // "AADSTS1: x" gives " x".
        return groups?[2]?.Value?.Trim('\r', '\n');
    }
}

/*
 * Maps exceptions from Exchange PowerShell calls onto the service's own exception types, so
 * callers can react to conflicts and missing objects by type instead of parsing message text.
 * TranslateShellException first matches a ShellException's Reason exactly, sometimes narrowed by a
 * case-insensitive substring of the message. It then falls back to message substrings for any
 * exception, and returns the input unchanged when nothing matches. The checks run in a fixed order
 * and the first match wins.
 */
using System;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Extensions
{
    public static class ExceptionExtension
    {
        private const string AdObjectExistsMessage = "already exists";
        private const string AlreadyHasArchive = "already has an archive";
        private const string MemberExistsMessage = "already a member of the group";

        public static Exception TranslateShellException(this Exception ex)
        {
            if (ex is ShellException se)
            {
                if (CheckReason(se, "MemberAlreadyExistsException"))
                {
                    return new ExchangeObjectExistsException(ex);
                }

                if (CheckReason(se, "ManagementObjectNotFoundException"))
                {
                    return new ExchangeObjectNotFoundException(ex);
                }

                // Both conditions must hold; a RecipientTaskException with another message is not
                // translated here but can still reach the substring fallback below.
                if (CheckReason(se, "RecipientTaskException") && CheckMessage(ex, AlreadyHasArchive))
                {
                    return new ArchiveAlreadyEnabledException(ex);
                }

                // This block runs before the PropertyValueExistsException one, so a proxy-error
                // message containing both phrases is handled here, and its third pattern yields a
                // ProxyAddressAlreadyExistsException rather than a PropertyAlreadyExistsException.
                if (CheckReason(se, "CmdletProxyException") && CheckMessage(ex, "is already being used"))
                {
                    // Group 2 holds the quoted name: for 'Failed. The name "Room1" is already
                    // being used.' group 1 is "Failed." and group 2 is "Room1". A space must come
                    // before "The" for the pattern to match.
                    string pattern = "(.*?) The name \"(.*?)\" is already being used(.*?)";
                    Match m = Regex.Match(ex.Message, pattern);
                    if (m.Success && m.Groups.Count > 2)
                    {
                        return new ExchangeNameAlreadyExistsException(m.Groups[2].Value, ex);
                    }

                    pattern = "(.*?) The proxy address \"(.*?)\" is already being used(.*?)";
                    m = Regex.Match(ex.Message, pattern);
                    if (m.Success && m.Groups.Count > 2)
                    {
                        return new ProxyAddressAlreadyExistsException(m.Groups[2].Value, ex);
                    }

                    pattern = "(.*?)PropertyValueExistsException: (.*?) Please specify a unique value.(.*?)";
                    m = Regex.Match(ex.Message, pattern);
                    if (m.Success && m.Groups.Count > 2)
                    {
                        return new ProxyAddressAlreadyExistsException(m.Groups[2].Value, ex);
                    }

                    // None of the three patterns matched, so the conflict is reported without a
                    // name.
                    return new ExchangeNameAlreadyExistsException(ex);
                }

                if (CheckReason(se, "CmdletProxyException") && CheckMessage(ex, "PropertyValueExistsException"))
                {
                    string pattern = "(.*?)PropertyValueExistsException: (.*?) Please specify a unique value.(.*?)";
                    var m = Regex.Match(ex!.Message!, pattern);
                    if (m.Success && m.Groups.Count > 2)
                    {
                        return new PropertyAlreadyExistsException(m.Groups[2].Value, ex);
                    }

                    return new ConflictException(ex.Message, ex);
                }

                if (CheckReason(se, "UserAlreadyUmDisabledException"))
                {
                    return new UmAlreadyDisabledException(ex.Message, ex);
                }

                if (CheckReason(se, "UserAlreadyUmEnabledException"))
                {
                    return new UmAlreadyEnabledException(ex.Message, ex);
                }
            }

            // Reached by non-shell exceptions and by shell exceptions whose Reason matched none of
            // the cases above.
            if (CheckMessage(ex, AdObjectExistsMessage) || CheckMessage(ex, MemberExistsMessage))
            {
                return new ExchangeObjectExistsException(ex);
            }

            return ex;
        }

        private static bool CheckReason(ShellException ex, string reason)
        {
            // Exact, case-sensitive comparison; a null Reason never matches.
            return ex.Reason != null && StringComparer.Ordinal.Equals(ex.Reason, reason);
        }

        private static bool CheckMessage(Exception ex, string contains)
        {
            // Case-insensitive substring test; a null message never matches.
            return ex.Message != null && ex.Message.Contains(contains, StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System.Diagnostics.CodeAnalysis;

namespace Cyverex.ServiceManager.Authorization.Contracts;

public static class AccountNameExtension
{
    public static (string? DomainName, string AccountName) SplitNetbiosName(this string? netbiosName)
    {
        // Null input returns a null account name despite the non-nullable tuple element.
        if (netbiosName == null)
            return (null, null)!;

        var parts = netbiosName.Split('\\');
        return parts.Length == 2 ? (parts[0], parts[1]) : (null, netbiosName)!;
    }

    /// <summary>
    /// Checks if the account name is a User Principal Name.
    /// </summary>
    public static bool IsUpn([NotNullWhen(true)] this string? accountName)
    {
        // Exactly one '@' counts, so "a@b@c" and null are false.
        return accountName?.Count(c => c == '@') == 1;
    }

    /// <summary>
    ///  Checks if the account name is a NetBIOS domain name.
    /// </summary>
    public static bool IsNetbiosName([NotNullWhen(true)] this string? accountName)
    {
        // Exactly one backslash counts; null is false.
        return accountName?.Count(c => c == '\\') == 1;
    }
}

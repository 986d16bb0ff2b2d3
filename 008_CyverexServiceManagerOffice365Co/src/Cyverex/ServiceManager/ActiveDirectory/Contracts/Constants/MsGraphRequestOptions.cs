/*
 * Holds minimalResponse as a Graph request-option name whose value is its own name.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants;

public static class MsGraphRequestOptions
{
    public const string minimalResponse = nameof(minimalResponse);
}

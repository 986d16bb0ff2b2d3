/*
 * Holds compile-time string constants for the application's name, vendor, support page, notices
 * file and accepted HTTP response codes.
 */
namespace Cyverex.ServiceManager.JsonScheme.Strings;

public sealed class Constants
{
    public const string AppName = "Daltator Guardian";

    public const string CompanyName = "Daltator";

    public const string SupportLink = "https://support.daltator.example/hc/en-us/categories/360002911151-Daltator-Guardian";

    public const string ThirdPartyNoticesFileName = "ThirdPartyNotices.txt";
}

public sealed class ResponseCodes
{
    /// <summary>
    /// HTTP 200 and 204 are stored together as one comma-separated string.
    /// </summary>
    public const string OkCodes = "200,204";
}

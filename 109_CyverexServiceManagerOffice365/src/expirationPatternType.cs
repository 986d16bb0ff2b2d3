/*
 * Lists expiration patterns; notSpecified is the zero default value.
 */
namespace Cyverex.ServiceManager.Office365
{
    public enum expirationPatternType
    {
        notSpecified,
        noExpiration,
        afterDateTime,
        afterDuration
    }
}

/*
 * Holds three header names as public static string fields, so callers share one spelling of each.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class ExoHeaders
    {
        public static string Anchor = "X-AnchorMailbox";
        public static string ResponseFormat = "X-ResponseFormat";
        public static string SerializationLevel = "X-SerializationLevel";
    }
}

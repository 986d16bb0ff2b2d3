/*
 * Holds lowercase result names, with all as a third value beside success and failure.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AzureEventResult
    {
        public const string Success = "success";
        public const string Failure = "failure";
        public const string All = "all";
    }
}

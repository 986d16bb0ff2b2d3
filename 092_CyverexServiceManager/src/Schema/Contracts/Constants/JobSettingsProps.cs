/*
 * Property-name string for the job id in job settings.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class JobSettingsProps
    {
        public const string JobId = "jobId";
    }
}

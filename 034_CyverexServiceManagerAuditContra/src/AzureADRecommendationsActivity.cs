/*
 * Defines Directory activity-name constants for dismissing, completing or postponing a
 * recommendation.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AzureADRecommendationsActivity
    {
        public static class Directory
        {
            public const string DismissRecommendation = "Dismiss recommendation";
            public const string MarkRecommendationAsComplete = "Mark recommendation as complete";
            public const string PostponeRecommendation = "Postpone recommendation";
        }

    }
}

/*
 * Category names and their allowed values as nested classes: each Name is the category key and its
 * Values class lists accepted strings. Actions has only Values, while SubscriptionProductId and
 * UIFeature have only a Name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class Categories
{
    public static class Actions
    {
        public static class Values
        {
            public const string Disabled = "Disabled";
        }
    }

    public static class AlertType
    {
        public const string Name = "AlertType";

        public static class Values
        {
            /// <summary>
            /// "System" is also a value of JobCategory and ServiceSettingType, so the string alone
            /// does not tell which category it came from.
            /// </summary>
            public const string System = "System";
            public const string ChangeHistory = "ChangeHistory";
            public const string RiskAssessment = "RiskAssessment";
        }
    }

    public static class JobCategory
    {
        public const string Name = "JobCategory";

        public static class Values
        {
            public const string System = "System";
        }
    }

    public static class ServiceSettingType
    {
        public const string Name = "ServiceSettingType";

        public static class Values
        {
            public const string System = "System";
            public const string Advanced = "Advanced";
        }
    }

    public static class SubscriptionProductId
    {
        public const string Name = "SubscriptionProductId";
    }

    public static class UIFeature
    {
        /// <summary>
        /// The key is "Feature", not the class name.
        /// </summary>
        public const string Name = "Feature";
    }

    public static class Verification
    {
        public const string Name = "Verification";

        public static class Values
        {
            /// <summary>
            /// Lowercase text, so it differs from bool.ToString(), which yields "True".
            /// </summary>
            public const string True = "true";
        }
    }
}

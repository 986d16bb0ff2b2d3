/*
 * Four constant GUID strings named Start, Success, Warning and Failure; being const, they are
 * baked into referencing assemblies at compile time.
 */
namespace Cyverex.ServiceManager.Alerting.NotificationRules
{
    public static class NotificationRuleTemplateId
    {
        public const string Start = "EB019B03-546B-4FB2-ACF2-8B1F40A6D23E";
        public const string Success = "85EF6357-9F74-4796-829C-9AF2EBDE44B7";
        public const string Warning = "53B5E862-C58C-4982-852E-0301BE8D0FF8";
        public const string Failure = "C896A99C-8447-4BF3-A38C-8848DF78BCB7";
    }
}

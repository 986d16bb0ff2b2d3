/*
 * Inheritance scope names as nameof string constants, each value equal to its identifier,
 * comparable with RecipientPermission.inheritanceType strings.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class SecurityInheritance
    {
        public const string None = nameof(None);
        public const string All = nameof(All);
        public const string Descendents = nameof(Descendents);
        public const string SelfAndChildren = nameof(SelfAndChildren);
        public const string Children = nameof(Children);
    }
}

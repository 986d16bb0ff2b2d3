/*
 * Abstract base of membership rules: id, name, include or exclude type and an Order. include is 0,
 * so it is the default.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public enum membershipRuleType
    {
        include = 0,
        exclude = 1
    }

    public abstract class membershipRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public membershipRuleType RuleType { get; set; }
        public int Order { get; set; }
    }
}

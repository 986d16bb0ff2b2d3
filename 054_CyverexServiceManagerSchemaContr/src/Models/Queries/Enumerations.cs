/*
 * Declares query operators and sort directions: and or or joins, eleven comparison operators
 * numbered 0 (equals) to 10 (startsWith), and ascending (0) or descending (1).
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <ignore/>
    public enum logicalOperator
    {
        and = 0,
        or = 1
    }

    /// <ignore/>
    public enum comparisonOperator
    {
        equals,
        notEquals,
        contains,
        noContains,
        present,
        notPresent,
        greaterThan,
        greaterThanOrEqual,
        lessThan,
        lessThanOrEqual,
        startsWith
    }

    /// <ignore/>
    public enum orderByDirection
    {
        ascending,
        descending
    }
}

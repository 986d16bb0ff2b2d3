/*
 * Token kinds for a SQL-style filter; Invalid is 0, so a default-initialised kind is Invalid.
 */
namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    public enum SqlFilterTokenKind
    {
        Invalid = 0,
        LParen, RParen,
        Like, NotLike,
        Eq, Ne, Gt, Ge, Lt, Le,
        Is, IsNot,
        Not, And, Or,
        Literal,
        Null,
        PsExpr
    }
}

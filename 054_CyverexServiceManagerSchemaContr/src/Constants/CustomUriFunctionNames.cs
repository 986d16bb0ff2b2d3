/*
 * Short string names for custom bitwise AND and OR URI functions.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class CustomUriFunctionNames
{
    public const string BitwiseAnd = "band";
    public const string BitwiseOr = "bor";
}

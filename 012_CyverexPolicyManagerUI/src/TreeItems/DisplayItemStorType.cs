/*
 * Three storage kinds for display item values: decimal, integer or string.
 */
namespace Cyverex.PolicyManagerUI.TreeItems
{
    public enum DisplayItemStorType
    {
        Decimal = 0,
        Integer = 1,
        String = 2,
    }
}

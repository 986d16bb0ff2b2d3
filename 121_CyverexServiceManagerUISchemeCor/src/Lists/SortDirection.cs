/*
 * Ascending or descending order for sorting lists.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

public enum SortDirection
{
    Asc, 
    Desc
}

/*
 * One sort property and its direction.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Lists;
public class OrderByClause
{
    public string Property { get; set; }
    public SortDirection Direction { get; set; }
}

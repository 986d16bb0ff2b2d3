/*
 * List query holding a filter condition and a single ordering.
 */
using Cyverex.ServiceManager.UIScheme.Core.Lists;

namespace Cyverex.ServiceManager.UIScheme.Core.Query;
public class Query
{
    public SearchCondition Filter { get; set; }
    public OrderByClause OrderBy { get; set; }
}

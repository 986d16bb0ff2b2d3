/*
 * Filter bar component for a grid. It holds its field annotations, the URL and target type to
 * query, the id and context id of the grid it refers to, and a default saved query.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.UIScheme.Core.Forms;

namespace Cyverex.ServiceManager.UIScheme.Core.Filtering;

public class QuickFilterBar : UIComponent
{
    public IEnumerable<FormFieldAnnotation> Annotations { get; set; }
    public string Url { get; set; }
    public string TargetType { get; set; }
    public string GridId { get; set; }
    public string GridContextId { get; set; }
    public bool? ShowSavedQueries { get; set; }
    public savedQuery DefaultQuery { get; set; }
}

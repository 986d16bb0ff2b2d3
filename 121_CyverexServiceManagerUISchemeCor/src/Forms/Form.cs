/*
 * Describes a form: its field annotations, its target, the URL and HTTP method it submits to, an
 * optional close handler and its footer texts.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;

public class Form
{
    public IEnumerable<FormFieldAnnotation> Annotations { get; set; }
    public string TargetType { get; set; }
    public string GridId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public Handler CloseHandler { get; set; }
    public string Url { get; set; }
    public System.Net.Http.HttpMethod Method { get; set; }
    /// <summary>
    /// Init-only, like Footer and its texts, so these values are fixed once the object initializer
    /// has run.
    /// </summary>
    public bool? SendEmptyValues { get; init; }
    public FormFooter Footer { get; init; }
    public string BodyProperty { get; set; }
}

public class FormFooter
{
    public string OkText { get; init; }
    public string CancelText { get; init; }
}

using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

/// <summary>
/// This Type is like a form.
/// This class has all of fields of form and required props.
/// </summary>
public class JsonForm : Scheme
{
    /// <summary>
    /// The entity type the form edits.
    /// </summary>
    public string? TargetType { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// This record is for submit button
    /// ajax action: JsonName_NewPost
    /// </summary>
    public FormFooter? Footer { get; init; }
    /// <summary>
    /// Null means the form describes no submit action.
    /// </summary>
    public AjaxAction? Submit { get; set; }
}

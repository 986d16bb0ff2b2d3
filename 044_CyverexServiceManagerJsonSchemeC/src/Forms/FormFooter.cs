using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

/// <summary>
/// Ok and Cancel Buttons in JsonForm are here.
/// </summary>
public class FormFooter
{
    /// <summary>
    /// Okay Button.
    /// ajax action: JsonName_Post
    /// </summary>
    public string? OkText { get; init; }
    /// <summary>
    /// Cancel Button.
    /// ajax action: JsonName_Delete
    /// </summary>
    public string? CancelText { get; init; }
}

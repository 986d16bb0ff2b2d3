using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// Action item on an action button.
/// </summary>
/// <param name="Action">The action to execute.</param>
/// <param name="Text">The text to print on the action.</param>
public record ActionItem([Required] string Action, [Required] string Text)
{
}

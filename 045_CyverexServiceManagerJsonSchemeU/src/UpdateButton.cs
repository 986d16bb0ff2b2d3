using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

/// <summary>
/// This class defines visibility, text, and action of update button.
/// If not provided, button will not be visible
/// </summary>
public class UpdateButton
{
    /// <summary>
    /// Update button text
    /// </summary>
    [Required]
    public string Title { get; set; }

    /// <summary>
    /// Post-back url
    /// </summary>
    [Required]
    public string UpdateAction { get; set; }
}

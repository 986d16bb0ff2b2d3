/*
 * Plain settings object for a login control, whose title and image URL are both marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

public class Office365Login
{
    [Required]
    public string Title { get; set; }
    
    /// <summary>
    /// Image URL
    /// </summary>
    [Required]
    public string Image { get; set; }
}

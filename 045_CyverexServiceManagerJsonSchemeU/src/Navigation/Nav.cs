using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Themes;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;

/// <summary>
/// Guardian navigation control
/// </summary>
public class Nav : UserControl
{
    /// <summary>
    /// Navigation links to generate menus on
    /// </summary>
    [Required]
    public IEnumerable<NavLink> Groups { get; set; }
}

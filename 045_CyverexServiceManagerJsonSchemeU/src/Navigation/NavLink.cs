using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;

/// <summary>
/// Navigation link definition for menus
/// </summary>
public class NavLink
{
    /// <summary>
    /// Component Id for the link
    /// </summary>
    [Required]
    public string Id { get; set; }
    
    /// <summary>
    /// Link name to be shown in the UI
    /// </summary>
    [Required]
    public string Name { get; set; }
    
    /// <summary>
    /// Link icon to go along with the title
    /// </summary>
    [Required]
    public string Icon { get; set; }
    
    /// <summary>
    /// Sub links to be shown in the navigation
    /// </summary>
    public IEnumerable<NavLink> Links { get; set; }

    /// <summary>
    /// Get/Post path for the underlying provider graph for this link. 
    /// @appId and @itemId tokens can be used to add a current path context
    /// </summary>
    [Required]
    public string Path { get; set; }

    /// <summary>
    /// Optional URL to get/post the list of child links, it will override the Links property
    /// </summary>
    public string ChildLinksSourceUrl { get; set; }

    /// <summary>
    /// Specifies whether child links have been loaded
    /// </summary>
    public bool? ChildLinksLoaded { get; set; }

    /// <summary>
    /// Specifies whether child links are shown
    /// </summary>
    public bool? Expanded { get; set; }

    /// <summary>
    /// Null leaves the choice to the client.
    /// </summary>
    public bool? IsSelectable { get; set; }

    /// <summary>
    /// No ordering is applied to children in this code.
    /// </summary>
    public string[] ChildrenOrders { get; set; }
}

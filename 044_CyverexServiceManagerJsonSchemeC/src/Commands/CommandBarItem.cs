using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Commands;

/// <summary>
/// There is no item here so maybe we have to separate other files in method with the permission.
/// But as I know it is not working.
/// </summary>
public class CommandBarItem : CommandBarButton
{
    /// <summary>
    /// Key and ItemType are [Required]. ItemType is a non-nullable enum, so it never fails
    /// validation and defaults to the enum's zero value.
    /// </summary>
    [Required]
    public string Key { get; set; } = default!;
    [Required]
    public ContextualMenuItemType ItemType { get; set; }
    /// <summary>
    /// Nullable flags. Null leaves each to the client default.
    /// </summary>
    public bool? Split { get; set; }
    /// <summary>
    /// If it was selected.
    /// </summary>
    public bool? Checked { get; set; }
    public bool? CanCheck { get; set; }
    /// <summary>
    /// When true, the command relates to the current list selection.
    /// </summary>
    public bool? DependsOnSelection { get; set; }
    /// <summary>
    /// If we want to select multiple it would be true.
    /// </summary>
    public bool? Multiselect { get; set; }
    /// <summary>
    /// for items that require more than one command on the list.
    /// </summary>
    public IEnumerable<CommandBarItem>? SubMenuProps { get; set; }
    /// <summary>
    /// Category of event.
    /// </summary>
    public string[]? DisabledCategories { get; set; }
}

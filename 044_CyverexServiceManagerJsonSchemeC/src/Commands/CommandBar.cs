using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Commands;

/// <summary>
/// Commandbar for showing button of commands. for example; NewUser
/// </summary>
public class CommandBar : UIItem
{
    /// <summary>
    /// For left Panel.
    /// </summary>
    public IEnumerable<CommandBarItem>? Items { get; set; }
    /// <summary>
    /// For right Panel.
    /// </summary>
    public IEnumerable<CommandBarItem>? FarItems { get; set; }
    /// <summary>
    /// Kinda reference.
    /// </summary>
    public BriefGridInfo? GridInfo { get; set; }
}

/*
 * Builds the icon counterpart of EnumToColorMap from a ClientIcons instance, using the same three
 * categories but a different set of value keys.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes.Decorators;

using System.Collections.Generic;

public sealed class EnumToIconMap : Dictionary<string, Dictionary<string, string>>
{
  private readonly ClientIcons icons;

  public EnumToIconMap(ClientIcons icons)
  {
    this.icons = icons;
  }

  /// <summary>
  /// A new dictionary is created on each read. Looking up an unlisted key such as 'critical' or
  /// 'none' through the indexer throws KeyNotFoundException.
  /// </summary>
  public Dictionary<string, Dictionary<string, string>> Map => new()
  {
    ["severity"] = new Dictionary<string, string>
    {
      [""] = icons.Ok,
      ["error"] = icons.ErrorBadge,
      ["high"] = icons.High,
      ["medium"] = icons.Incident,
      ["warning"] = icons.Incident,
      ["informational"] = icons.Informational
    },
    ["executionState"] = new Dictionary<string, string>
    {
      [""] = icons.Success,
      ["running"] = icons.Running,
      ["idle"] = icons.Idle
    },
    ["executionResult"] = new Dictionary<string, string>
    {
      [""] = "",
      ["cancelled"] = icons.Cancelled,
      ["warning"] = icons.Incident,
      ["failure"] = icons.ErrorBadge,
      ["success"] = icons.Success
    }
  };
}

/*
 * Turns a BrandColors instance into nested lookup tables, keyed first by category name and then by
 * lowercase value name, giving a color string. Several values share one color; for example, both
 * 'high' and 'error' give Error.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes.Decorators;

using System.Collections.Generic;

public sealed class EnumToColorMap
{
  private readonly BrandColors brandColors;

  public EnumToColorMap(BrandColors brandColors)
  {
    this.brandColors = brandColors;
  }

  /// <summary>
  /// A fresh dictionary is built from the current brandColors values on every read, so edits to one
  /// returned table don't reach later reads. Keys use the default case-sensitive comparer, so
  /// 'High' finds nothing.
  /// </summary>
  public Dictionary<string, Dictionary<string, string>> Map => new()
  {
    ["severity"] = new Dictionary<string, string>
    {
      ["critical"] = this.brandColors.Critical,
      ["high"] = this.brandColors.Error,
      ["error"] = this.brandColors.Error,
      ["medium"] = this.brandColors.Warning,
      ["warning"] = this.brandColors.Warning,
      ["informational"] = this.brandColors.Info,
      ["low"] = this.brandColors.PrimaryHighlight,
      ["none"] = this.brandColors.Success
    },
    ["executionState"] = new Dictionary<string, string>
    {
      ["none"] = this.brandColors.Disabled,
      ["running"] = this.brandColors.Info,
      ["idle"] = this.brandColors.Info
    },
    ["executionResult"] = new Dictionary<string, string>
    {
      ["none"] = this.brandColors.Disabled,
      ["cancelled"] = this.brandColors.Disabled,
      ["warning"] = this.brandColors.Warning,
      ["failure"] = this.brandColors.Error,
      ["success"] = this.brandColors.Info
    }
  };
}

/*
 * Holds a theme's named colors as strings, with defaults for any property left unset. Each one is
 * marked Required for data-annotation validation, and EnumToColorMap reads them to build lookup
 * tables.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes;

using System.ComponentModel.DataAnnotations;

public class BrandColors
{
  /// <summary>
  /// The defaults mix a color name and hex codes. Values are passed on as given, with no format
  /// check here.
  /// </summary>
  [Required] public string PrimaryBackground { get; set; } = "white";

  [Required] public string SecondaryBackground { get; set; } = "#E0E0E0";

  [Required] public string ThirdBackground { get; set; } = "#2C3543";

  [Required] public string Critical { get; set; } = "#DA0000";

  /// <summary>
  /// Error also supplies the color for 'high' severity and for 'failure' results in EnumToColorMap.
  /// </summary>
  [Required] public string Error { get; set; } = "#CF2A28";

  [Required] public string PrimaryHighlight { get; set; } = "#00B0F0";

  [Required] public string SecondaryHighlight { get; set; } = "#FF801E";

  [Required] public string Success { get; set; } = "#30B91A";

  [Required] public string Info { get; set; } = "#39761D";

  [Required] public string Warning { get; set; } = "#FFC000";

  [Required] public string Divider { get; set; } = "#D9D9D9";

  [Required] public string Deleted { get; set; } = "#323130";

  [Required] public string Disabled { get; set; } = "#5A5A5A";
}

/*
 * Holds one theme's colors and icons plus lookup tables derived from them at construction.
 * OfficePatelle carries optional extra palette data that the loader sets.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Themes.Decorators;
using EnsureThat;

public class Theme
{
  /// <summary>
  /// Both arguments must be non-null or EnsureArg throws. Newtonsoft also calls this constructor
  /// when deserializing, binding brandColors and clientIcons by name.
  /// </summary>
  public Theme(BrandColors brandColors, ClientIcons clientIcons)
  {
    EnsureArg.IsNotNull(brandColors, nameof(brandColors));
    EnsureArg.IsNotNull(clientIcons, nameof(clientIcons));

    BrandColors = brandColors;
    ClientIcons = clientIcons;

    // The maps are built only once, here, so replacing BrandColors or ClientIcons later leaves
    // ColorMap and IconMap unchanged.
    ColorMap = new EnumToColorMap(brandColors).Map;
    IconMap = new EnumToIconMap(clientIcons).Map;
  }

  [Required]
  public BrandColors BrandColors { get; set; }

  [Required]
  public ClientIcons ClientIcons { get; set; }

  [Required]
  public Dictionary<string, Dictionary<string, string>> ColorMap { get; set; }

  [Required]
  public Dictionary<string, Dictionary<string, string>> IconMap { get; set; }

  public object? OfficePatelle { get; set; }
}

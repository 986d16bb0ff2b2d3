/*
 * Holds the icon name strings a theme uses for statuses and actions, with defaults that JSON or
 * callers can replace. The names are passed on as plain strings. EnumToIconMap picks from them to
 * build per-category lookup tables, and AddThemes registers one default instance in the container.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes;

using System.ComponentModel.DataAnnotations;

public class ClientIcons
{
  [Required] public string Ok { get; set; } = "SkypeCheck";

  [Required] public string Success { get; set; } = "Completed";

  /// <summary>
  /// EnumToIconMap uses ErrorBadge, not Error, for both 'error' severity and 'failure' results.
  /// </summary>
  [Required] public string ErrorBadge { get; set; } = "ErrorBadge";

  [Required] public string Error { get; set; } = "Error";

  /// <summary>
  /// High is used only for the 'high' severity entry in EnumToIconMap.
  /// </summary>
  [Required] public string High { get; set; } = "FullCircleMask";

  /// <summary>
  /// Incident is shared by 'medium' and 'warning' severity and by the 'warning' execution result.
  /// </summary>
  [Required] public string Incident { get; set; } = "IncidentTriangle";

  [Required] public string Warning { get; set; } = "Warning";

  [Required] public string Edit { get; set; } = "Edit";

  [Required] public string Refresh { get; set; } = "Refresh";

  [Required] public string Add { get; set; } = "Add";

  [Required] public string Delete { get; set; } = "Delete";

  [Required] public string Forward { get; set; } = "Forward";

  [Required] public string Running { get; set; } = "Sync";

  [Required] public string Idle { get; set; } = "Clock";

  [Required] public string Disabled { get; set; } = "Blocked2Solid";

  [Required] public string Unknown { get; set; } = "UnknownSolid";

  [Required] public string Cancelled { get; set; } = "Blocked";

  [Required] public string Help { get; set; } = "Help";

  [Required] public string Alert { get; set; } = "Ringer";

  [Required] public string Informational { get; set; } = "Info2";

  [Required] public string Contact { get; set; } = "Contact";

  [Required] public string Logout { get; set; } = "FollowUser";

  [Required] public string Skipped { get; set; } = "Blocked2";

  [Required] public string Risk { get; set; } = "LightningBolt";

  [Required] public string ExternalLink { get; set; } = "NavigateExternalInline";
}

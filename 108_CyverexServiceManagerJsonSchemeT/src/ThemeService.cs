/*
 * Loads themes from subfolders of wwwroot/themes beside the executing assembly. A subfolder counts
 * as a theme only if it contains theme.json, matched case-insensitively. GetTheme first checks the
 * requested name against ThemeNames, which rescans the disk on every access. It then reads
 * theme.json and, if present, office-palette.json from that folder.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes;

using EnsureThat;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

internal class ThemeService : IThemeService
{
  private const string ThemeFileName = "theme.json";

  private const string OfficePaletteFileName = "office-palette.json";

  private readonly ILogger<IThemeService> log;

  public ThemeService(ILogger<IThemeService> log)
  {
    EnsureArg.IsNotNull(log, nameof(log));
    this.log = log;

    string asmLocation = Assembly.GetExecutingAssembly().Location!;
    this.ThemesPath = Path.Combine(Path.GetDirectoryName(asmLocation)!, "wwwroot/themes");
  }

  private readonly string ThemesPath;

  public Theme? GetTheme(string name)
  {
    // An unknown name returns null here without touching any files.
    if (this.ThemeNames.FirstOrDefault(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)) == null)
    {
      return null;
    }

    string themePath = Path.Combine(ThemesPath, name);

    if (!Directory.Exists(themePath))
    {
      this.log.LogTrace($"Unable to load theme, path '{themePath}' not found");
      return null;
    }

    string themeFilePath = Path.Combine(themePath, ThemeFileName);
    string themeFileJson = File.ReadAllText(themeFilePath);

    string officePaletteFilePath = Path.Combine(themePath, OfficePaletteFileName);
    // A missing palette file is allowed and leaves OfficePatelle null.
    string? officePaletteFileJson = File.Exists(officePaletteFilePath) ? File.ReadAllText(officePaletteFilePath) : null;

    Theme? theme = JsonConvert.DeserializeObject<Theme>(themeFileJson);
    // The palette is deserialized without a target type, so its structure is kept as read rather
    // than mapped to a class.
    theme!.OfficePatelle = officePaletteFileJson != null ? JsonConvert.DeserializeObject(officePaletteFileJson) : null;

    return theme;
  }

  /// <summary>
  /// Each access lists the directories again, so newly added theme folders appear without a
  /// restart. Errors such as a missing themes folder are logged and rethrown, so GetTheme throws in
  /// that case rather than returning null.
  /// </summary>
  public string[] ThemeNames
  {
    get
    {
      try
      {
        DirectoryInfo themesDirectory = new DirectoryInfo(this.ThemesPath);
        return themesDirectory
          .GetDirectories()
          .Where(d =>
            Directory.GetFiles(d.FullName)
                     .Select(f => Path.GetFileName(f))
                     .Contains(ThemeFileName, StringComparer.OrdinalIgnoreCase))
          .Select(dir => dir.Name)
          .ToArray();
      }
      catch (Exception e)
      {
        this.log.LogError(e, "Unable to load ui themes");
        throw;
      }
    }
  }
}

/*
 * Lists UI themes as the subfolders of wwwroot/themes next to the executing assembly and loads a
 * theme's colour data on demand. The folder list is read lazily on first use. GetScheme looks a
 * theme up by name and deserialises its semanticcolors.json and palette.json.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Cyverex.ServiceManager.UIScheme.Core.Themes;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace Cyverex.ServiceManager.UIScheme;

internal class UIThemeService : IUIThemeService
{
    private readonly ILogger<UIThemeService> log;
    private Lazy<ThemeInfo[]> lazyThemeLoader;
    private readonly String ThemesPath;

    private ThemeInfo[] ThemesInfo => lazyThemeLoader.Value;

    public UIThemeService(ILogger<UIThemeService> log)
    {
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        ThemesPath = Path.Combine(Path.GetDirectoryName(assemblyLocation), "wwwroot/themes");
        
        // With PublicationOnly, concurrent first callers may each run LoadThemes but only one
        // result is kept. A thrown exception is not cached, so the next access tries again.
        lazyThemeLoader = new Lazy<ThemeInfo[]>(LoadThemes, LazyThreadSafetyMode.PublicationOnly);
        this.log = log;
    }

    public ThemeScheme? GetScheme(string name)
    {
        // Names match without regard to case. An unknown name or a missing folder returns null,
        // while a missing JSON file makes ReadAllText throw.
        if (ThemesInfo.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is not ThemeInfo theme)
            return null;

        var themeDirectory = Path.Combine(ThemesPath, theme.Name);
        if (!Directory.Exists(themeDirectory))
        {
            log.LogTrace($"Unable to load theme, path '{themeDirectory}' not found");
            return null;
        }

        var semanticColorsContent = File.ReadAllText(Path.Combine(themeDirectory, "semanticcolors.json"));
        var paletteContent = File.ReadAllText(Path.Combine(themeDirectory, "palette.json"));

        return new ThemeScheme
        {
            SemanticColors = JsonConvert.DeserializeObject<SemanticColors>(semanticColorsContent)!,
            Palette = JsonConvert.DeserializeObject<Palette>(paletteContent)!
        };
    }
    
    public ThemeInfo[]? GetInfo()
        => ThemesInfo;

    private ThemeInfo[] LoadThemes()
    {
        try
        {
            var themesDirectory = new DirectoryInfo(ThemesPath);

            // Every subfolder except "backgrounds" and "logos" counts as a theme named after its
            // folder.
            return themesDirectory.GetDirectories().Where(d => !d.Name.Equals("backgrounds", StringComparison.OrdinalIgnoreCase) && !d.Name.Equals("logos", StringComparison.OrdinalIgnoreCase))
                .Select(dir => new ThemeInfo
                {
                    Name = dir.Name
                }).ToArray();
        }
        catch (Exception e)
        {
            log.LogError(e, "Unable to load ui themes");
            // The error is logged, then rethrown so the caller sees the failure.
            throw;
        }
    }
}

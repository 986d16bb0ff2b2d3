/*
 * Holds a slash-separated schema path and builds the segment array for the effective-annotations
 * or effective-navigation-properties action under it.
 */
using EnsureThat;

namespace Cyverex.ServiceManager.JsonScheme.Annotations;

internal class SchemePath
{
    public SchemePath(string path)
    {
        EnsureArg.IsNotNullOrWhiteSpace(path);

        var split = path.Split("/");
        if (split.Length < 1)
            throw new ArgumentException($"{path} is invalid", nameof(Path));

        Path = path;
        VPath = split;
    }

    /// <summary>
    /// Both properties are init-settable, so an initializer can replace them after the constructor;
    /// GetEffectivePath splits Path again and ignores VPath.
    /// </summary>
    public string Path { get; init; }
    public string[] VPath { get; init; }

    public string[] EffectiveAnnotationsPath => GetEffectivePath("effectiveAnnotations");

    public string[] EffectiveNavigationAnnotationsPath => GetEffectivePath("effectiveNavigationProperties");

    private string[] GetEffectivePath(string effectivePath)
    {
        var split = Path.Split("/");
        if (split.Length < 1)
            throw new ArgumentException($"{Path} is invalid", nameof(Path));

        // Numeric segments are dropped as collection indexes, so "a/0/b" yields ["a", "b",
        // "cyverex.graph.effectiveAnnotations"].
        var hierarchy = split
            .Where(p => !int.TryParse(p, out var _))
            .Concat(new string[] { $"cyverex.graph.{effectivePath}"})
            .ToArray();

        return hierarchy;
    }

}

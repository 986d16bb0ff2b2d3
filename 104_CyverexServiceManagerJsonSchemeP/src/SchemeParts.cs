/*
 * Holds path segment constants and joins segments with "/" into content, form, new-object and API
 * paths, without escaping or validating any input.
 */
using System.Linq;

namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class SchemeParts
{
    public const string ApiPrefix = "v0";
    public const string Root = "scheme";
    public const string Content = "content";
    public const string Form = "form";
    public const string Properties = "props";
    public const string Edit = "edit";
    public const string NewObjectPanel = "new";

    public static string GetContentPath(string objectPath, string navPropery)
    {
        return objectPath + "/" + navPropery;
    }

    public static string GetEditFormPath(string objectPath, string propertySet)
    {
        // nameof gives the literal query key, so ("a/b", "main") yields
        // "form/edit/a/b?propertySet=main".
        return $"{Form}/{Edit}/{objectPath}?{nameof(propertySet)}={propertySet}";
    }

    public static string GetApiPath(string objectPath, params string[] parts)
    {
        // Null or empty parts are filtered out, so ("x", "y", "") gives "v0/x/y". With no parts
        // the result is "v0/x". If every part is empty, it is "v0/x/".
        return ApiPrefix + "/" + objectPath + (parts?.Length > 0 ? "/" + string.Join("/", parts.Where(p => !string.IsNullOrEmpty(p))) : string.Empty);
    }

    public static string GetNewFormPath(params string[] paths)
    {
        // ("a", "b") gives "a/b/new"; with no paths the result is "/new".
        return string.Join("/", paths) + "/" + NewObjectPanel;
    }
}

/*
 * Produces "view." and "savedQuery." binding expressions by string concatenation.
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class Bindings
{
    public static string SaveViewValue(string key, string value)
    {
        return ViewValue(key) + "=" + value;
    }

    public static string ViewValue(string key, object? value = null)
    {
        // A null value gives "view.key"; value 3 gives "view.key==3". SaveViewValue instead
        // appends a single "=".
        return "view." + key + (value == null ? string.Empty : $"=={value}");
    }

    public static string SavedQueryValue(string prop)
    {
        // Exactly one "!" splits prop into two parts and keeps the text after it, negated: "!flag"
        // gives "!savedQuery.flag". With no "!" or several, prop is used unchanged.
        var parts = prop.Split("!");
        string compare = string.Empty;
        if (parts.Length == 2)
        {
            compare = "!";
            prop = parts[1];
        }
        return compare + "savedQuery." + prop;
    }
}

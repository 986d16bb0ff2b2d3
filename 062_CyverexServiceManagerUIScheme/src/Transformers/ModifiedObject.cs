/*
 * A plain data holder for one changed item: its id, new and old values, property name, formatted
 * value, path and display hints.
 */
namespace Cyverex.ServiceManager.UIScheme.Transformers;

internal class ModifiedObject
{
    public string Id { get; set; }
    public object NewValue { get; set; }
    public object OldValue { get; set; }
    public string PropertyName { get; set; }
    public string FormatValue { get; set; }
    public string Path { get; set; }

    public bool? ExpandMV { get; set; } = true;

    public string NullValueDecorator { get; set; }
    public string Tooltip { get; set; }
}

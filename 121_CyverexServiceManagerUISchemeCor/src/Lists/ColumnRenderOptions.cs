/*
 * Per-column rendering options: multiline, switch property, formatter and null decorator.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Lists;
public class ColumnRenderOptions
{
    public bool? MultilineString { get; set; }
    public string SwitchProperty { get; set; }
    public string Formatter { get; set; }
    public string NullValueDecorator { get; set; }
}

/*
 * Abstract FormField base adding a formatter and null-value decorator, extended by Text and
 * ObjectLink.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

public abstract class FormattableFormField : FormField
{
    public Formatters? Formatter { get; set; }
    public string? NullValueDecorator { get; set; }
}

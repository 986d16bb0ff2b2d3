/*
 * An abstract boolean base with two subclasses that have no members and differ only in their
 * display-name attribute.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public abstract class booleanValue : GraphObject
    {
    }

    [Attributes.DisplayName("Enabled")]
    public class enabledValue : booleanValue
    {
    }

    [Attributes.DisplayName("Disabled")]
    public class disabledValue : booleanValue
    {
    }
}

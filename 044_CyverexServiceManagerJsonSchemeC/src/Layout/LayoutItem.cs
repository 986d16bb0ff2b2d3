using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// Lets data-contract serializers accept these subclasses wherever a LayoutItem is declared.
/// </summary>
[KnownType(typeof(RowLayout))]
[KnownType(typeof(GridLayout))]
public abstract class LayoutItem : UIContainer
{
    /// <summary>
    /// List of items.
    /// here we can set the items with string of id.
    /// </summary>
    public string[]? Items { get; set; }

    /// <summary>
    /// Runs for every subclass, so each layout type gets its own Type without setting it.
    /// </summary>
    protected LayoutItem()
    {
        // Uses the runtime type name, so a renamed subclass sends a different Type value to the
        // front end.
        Type = IdTools.GetDashedId(GetType().Name, true);
    }       
}

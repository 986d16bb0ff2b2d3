using System.Collections.Immutable;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{

    /// <summary>
    /// Set of properties
    /// </summary>
    /// <param name="Title">Display title</param>
    /// <param name="Order">Order in the property tree</param>
    /// <param name="Properties">List of properties in order of their placement in the output list</param>
    public record PropertySetView(string Title, long Order, PropertyDescriptions[] Properties) : PropertyView(Title, Order);

}

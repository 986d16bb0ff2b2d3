using System.Collections.Immutable;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    /// <summary>
    /// property view. Base for other views
    /// </summary>
    /// <param name="Title">Display title</param>
    /// <param name="Order">Order in the property tree</param>
    public abstract record PropertyView(
        string Title,
        long Order);


}

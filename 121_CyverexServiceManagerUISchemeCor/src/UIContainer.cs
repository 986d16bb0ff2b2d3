/*
 * A component holding child components; Components starts empty, not null. RemoveChild replaces it
 * with a lazy Except result, which also drops duplicates.
 */
namespace Cyverex.ServiceManager.UIScheme.Core
{
    public abstract class UIContainer : UIComponent
    {
        public string ParentContextId { get; set; }

        public IEnumerable<UIComponent> Components { get; set; } = Enumerable.Empty<UIComponent>();

        public bool? IsLoadable { get; set; }

        public void RemoveChild(UIComponent component) => Components = Components.Except(new[] { component });
    }
}

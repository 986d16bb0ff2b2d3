namespace Cyverex.ServiceManager.UIScheme.Core;

/// <summary>
/// Typed transformer that takes a component together with the whole scheme it belongs to.
/// </summary>
public interface IUIComponentTransformer<T> : IUIComponentTransformer
    where T : UIComponent
{
    Task<T> Transform(T source, IUISchemeContext context, DynamicUIScheme scheme);
}

/// <summary>
/// Untyped base of the component transformers, so that all of them register and inject as one list.
/// </summary>
public interface IUIComponentTransformer
{
}

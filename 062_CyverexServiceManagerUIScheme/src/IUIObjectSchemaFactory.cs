/*
 * Declares an internal async factory building a UI object schema from a scheme context.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Scheme;

namespace Cyverex.ServiceManager.UIScheme
{
    internal interface IUIObjectSchemaFactory
    {
        Task<UIObjectSchema> Create(IUISchemeContext context, bool isNewObject);
    }
}

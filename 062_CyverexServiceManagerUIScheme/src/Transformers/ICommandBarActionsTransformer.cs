/*
 * Declares the steps that fill a command bar with actions: grid actions, actions for a given
 * object schema, and far-side grid actions built from annotations and query property annotations.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Scheme;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    public interface ICommandBarActionsTransformer
    {
        Task FillGridActions();
        Task FillPropertiesActions(UIObjectSchema objectSchema);
        Task FillGridFarActions(effectiveAnnotation[] annotations,
            IEnumerable<QueryPropAnnotation> queryPropAnnotations,
            IUISchemeContext context);
    }
}

/*
 * Builds the properties panel for the "/properties" URL suffix and nests its context under the
 * parent's edit-form context. The constructor first sets Context, then builds a batched click
 * action and assigns Layout last. In a separate child context of the grid, the action sets the
 * props component's open flag to false and clears the edit-form holder's parameters.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;

namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    [Transformer(typeof(PropertiesPanel))]
    [Transformer(typeof(PageContent))]
    public class PropertiesFormScheme : DynamicUIScheme
    {
        public override string UrlSuffix => "/properties";

        public PropertiesFormScheme(IUISchemeContext parentContext, IGlobalStyles styles, UISchemeSettings uISchemeSettings) : base(parentContext, styles, uISchemeSettings)
        {
            var editFormLayoutId = parentContext.GetId("edit-form");
            var editFormContextId = parentContext.GetContextId("ctx_edit-form");
            // Context must be set before Layout, because the panel is built from it and takes its
            // id from it.
            this.Context = parentContext.CreateChildContext(SchemePath, parentContextId: editFormContextId, parentComponentId: editFormLayoutId);

            // Parent context must be a grid 
            var contextId = parentContext.ParentContextId == null ? "ctx_grid" : parentContext.ParentContextId;
            // This local shadows the Context property. It is a separate child of the grid context,
            // which is "ctx_grid" when the parent has no ParentContextId, and only supplies the
            // handler target ids.
            var Context = parentContext.CreateChildContext(parentContextId: contextId);
            var action = new ClickAction()
            {
                Handler = new BatchHandler()
                {
                    Handlers = new[]
                    {
                        new UpdateModelHandler
                        {
                            // Both updates use the grid context rather than the edit-form context.
                            ContextId = contextId, 
                            ComponentId = Context.GetId("props"),
                            Property = "IsOpen".ToCamelCase(),
                            Value = false
                        }, 
                        new UpdateModelHandler
                        {
                            ContextId = contextId,  
                            ComponentId = Context.GetId("edit-form-holder"), 
                            Property = "Parameters".ToCamelCase(),
                            Value = null
                        }, 
                    }
                }
            };
            // Id comes from this scheme's own context, while ContextId points at the edit-form
            // context.
            this.Layout = new PropertiesPanel(this.Context, action)
            {
                Id = this.Context.GetId("props"),
                ContextId = editFormContextId,
            };
        }
    }
}

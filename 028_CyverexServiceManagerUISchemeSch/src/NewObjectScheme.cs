/*
 * Serves the new-object form under the "/new" suffix, either centred in a Div or inside a blocking
 * close-only Panel, chosen by parentContext.IsNewScheme. The form gets its own child context, and
 * its cancel action sets Parameters of the parent's "new-modal-holder" to null, the property
 * EdmGridScheme's Add button sets.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using System;

namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    [Transformer(typeof(NewObjectForm))]
    public class NewObjectScheme : DynamicUIScheme
    {
        public override string UrlSuffix => "/new";

        public NewObjectScheme(IUISchemeContext parentContext, IGlobalStyles styles, UISchemeSettings uISchemeSettings) : base(parentContext, styles, uISchemeSettings)
        {
            // The modal id and its context id both come from parentContext, so they exist before
            // the child context and are passed into it.
            var modalId = parentContext.GetId("modal");
            var modalContextId = parentContext.GetContextId("ctx_modal");

            // Unlike EdmGridScheme, the child context receives SchemePath and the modal id;
            // Context.GetId("form") below resolves in this new context.
            Context = parentContext.CreateChildContext(SchemePath, modalContextId, modalId);

            var cancelAction = new ClickAction
            {
                Handler = new UpdateModelHandler
                {
                    ContextId = parentContext.ParentContextId,
                    ComponentId = parentContext.GetId("new-modal-holder"),
                    Property = "Parameters".ToCamelCase(),
                    Value = null
                }
            };
            
            // When IsNewScheme is true the form sits centred in a full-height Div; otherwise it
            // opens at once (IsOpen true) in a blocking close-only Panel offset 65px from the top.
            UIContainer rootContainer = parentContext.IsNewScheme
                ? new Div()
                {
                    Style = new CssStyle
                    {
                        AlignItems = AlignItems.Center,
                        Display = Display.Flex,
                        Height = "100%",
                        FlexFlow = "column nowrap"
                    }
                }
                : new Panel()
                {
                    Type = PanelType.CloseOnly,
                    IsBlocking = true,
                    IsOpen = true,
                    Style = new CssStyle
                    {
                        Margin = "65px 0 0 0"
                    }
                };
            
            // Set after the choice so both branches get the same Id and ContextId.
            rootContainer.Id = modalId;
            rootContainer.ContextId = modalContextId;

            rootContainer.Components = new UIComponent[]
            {
                new NewObjectForm(Context, cancelAction)
                {
                    Id = Context.GetId("form")
                }
            };

            Layout = rootContainer;
        }
    }
}

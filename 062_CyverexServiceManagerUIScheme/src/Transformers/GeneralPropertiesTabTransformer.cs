/*
 * Builds the components of a general-properties tab for an entity form, and prepares a properties
 * form footer for saving. Transform loads the object schema for the current context. It turns
 * picker-annotated single-valued navigation properties and collections of structured values into
 * UI components, each under its own child context. It then orders all of them by form position and
 * stores them on the tab it was given. TransformFormFooter hides the footer buttons of read-only
 * objects. Otherwise it points the primary button's request and its message-bar handlers at the
 * current scheme path and parent context.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using log4net;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.UIScheme.Scheme;
using EnsureThat;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    internal class GeneralPropertiesTabTransformer : TransformerBase, IUIComponentTransformer<GeneralPropertiesTab>
    {
        private readonly IEdmTypeToUIConverter edmTypeToUIConverter;
        private readonly IUIObjectSchemaFactory objectSchemaFactory;
        /// <summary>
        /// Structured type looked up by its qualified name from the schema once, at construction.
        /// </summary>
        private readonly IEdmStructuredType softLinkType;

        public GeneralPropertiesTabTransformer(
            ISchema edmScheme,
            IQueryFactory queryFactory,
            IExternalRequestService requestService,
            IEdmTypeToUIConverter edmTypeToUIConverter,
            IUIObjectSchemaFactory objectSchemaFactory,
            ILog log)
            : base(edmScheme, queryFactory, requestService, log)
        {
            EnsureArg.IsNotNull(edmTypeToUIConverter, nameof(edmTypeToUIConverter));

            this.edmTypeToUIConverter = edmTypeToUIConverter;
            this.objectSchemaFactory = objectSchemaFactory;
            softLinkType = edmScheme.GetStructuredType("cyverex.graph.softLink");

        }

        public async Task<GeneralPropertiesTab> Transform(GeneralPropertiesTab source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
        {
            // An empty or missing title property falls back to "name"; the title is kept out of
            // the generated components.
            var titleProperty = string.IsNullOrEmpty(source.TitleProperty) ? "name" : source.TitleProperty;

            // The object schema supplies the entity type, annotations, navigation descriptors and
            // graph object used by every conversion below.
            var objectSchema = await objectSchemaFactory.Create(context, context.IsNewObject);

            var properties = objectSchema.EdmEntityType.DeclaredProperties;

            var components = new List<UIComponent>();

            // Title and "description" are excluded here, so embedded collections below never
            // include them.
            var generalProperties = properties.Where(p => p.Name != titleProperty && p.Name != "description");

            // Only navigation properties whose target type kind is Entity are kept, which means
            // single-valued ones; collection-valued navigations have kind Collection.
            var netsedProperties = objectSchema.EdmEntityType.NavigationProperties().Where(p => p.Type.Definition.TypeKind == EdmTypeKind.Entity);

            // A property without an annotation, or whose annotation has no picker definition, is
            // dropped by the null-coalescing false.
            var navigationProperties = netsedProperties.Where(n => n.GetPropertyAnnotation(objectSchema.EdmEntityType, objectSchema.Annotations)?.IsNotNullValue(ShortTerms.PickerDefinition) ?? false);

            foreach (var navigationProperty in navigationProperties)
            {
                // Each property gets its own child context whose path extends the parent's, for
                // example "users" plus "manager" gives "users/manager".
                var context1 = context.CreateChildContext(context.SchemePath + "/" + navigationProperty.Name);

                var converted = await edmTypeToUIConverter.FromSingleValueNavigationProperties(source, context1, objectSchema.EdmEntityType,
                    new[] { navigationProperty }, objectSchema.NavigationPropertyDescriptors, objectSchema.Annotations, objectSchema.GraphObject);

                components.AddRange(converted);
            }

            // Collections whose element type is structured (complex or entity) are rendered as
            // embedded lists.
            var embededProperties = generalProperties.Where(p => p.Type.IsCollection() && p.Type.Definition.AsElementType() is IEdmStructuredType);

            foreach (var embededProperty in embededProperties)
            {
                var context2 = context.CreateChildContext(context.SchemePath + "/" + embededProperty.Name);

                var converted = edmTypeToUIConverter.FromComplexCollection(context2, objectSchema.EdmEntityType,
                    new[] { embededProperty }, objectSchema.Annotations, objectSchema.GraphObject);

                components.AddRange(converted);
            }

            // Orders ascending by FormOrder; List.Sort is not stable, so components with equal
            // FormOrder have no guaranteed relative order.
            components.Sort((a, b) => (int)a.FormOrder - (int)b.FormOrder);

            // Replaces any components the tab already had; the same tab instance is mutated and
            // returned.
            source.Components = components.ToArray();

            return source;
        }

        /// <summary>
        /// Requires a PrimaryButton among the form's buttons and throws InvalidUISchemeException
        /// when none is found.
        /// </summary>
        private static void TransformFormFooter(PropertiesForm source, IUISchemeContext context, UIObjectSchema objectSchema, bool isReadonlyObject)
        {
            var footerMenu = source.Components.FindComponents<Button>();

            var primaryButton = footerMenu.OfType<PrimaryButton>().FirstOrDefault();
            if (primaryButton == null)
            {
                throw new InvalidUISchemeException($"{nameof(NewObjectForm)} should contain {nameof(PrimaryButton)} component");
            }

            // Read-only objects get both footer buttons hidden, and the method returns before any
            // action wiring.
            if (isReadonlyObject)
            {
                var defaultButton = footerMenu.OfType<DefaultButton>().FirstOrDefault();
                if (defaultButton != null)
                {
                    defaultButton.Style.Display = Display.None;
                }

                primaryButton.Style.Display = Display.None;
                return;
            }

            var createAction = primaryButton.Action as AjaxAction;
            if (createAction == null)
            {
                throw new InvalidUISchemeException($"{nameof(NewObjectForm)} should contain {nameof(AjaxAction)}");
            }

            // The save request targets the scheme path, for example "users/42" becomes
            // "/v0/users/42".
            createAction.Url = "/v0/" + context.SchemePath;

            var cancelButton = footerMenu.OfType<DefaultButton>().FirstOrDefault();
            if (cancelButton != null)
            {
                // Only for a parent context whose id starts with "ctx_detached": a cancel handler
                // that is a BatchHandler with a handler list is replaced whole by one that shows
                // the "scheme" control.
                if (context.ParentContextId?.StartsWith("ctx_detached") ?? false)
                {
                    var batch = (cancelButton.Action as ClickAction)?.Handler as BatchHandler;

                    var handlers = batch?.Handlers?.Skip(1);
                    if (handlers != null)
                    {
                        var showScheme = new ShowControlHandler
                        {
                            ControlId = "scheme"
                        };

                        (cancelButton.Action as ClickAction).Handler = showScheme;
                    }
                }
            }

            var updateMessageBars = (primaryButton.Action as AjaxAction)?.ResponseHandlers?.Values.FindHandlers("UpdateMessageBar");

            // The message bar id keeps the parent component id up to and including its last
            // underscore, then appends "error". For example "form_props_main" gives
            // "form_props_error"; with no underscore, Remove(0) leaves just "error".
            var index = context.ParentComponentId.LastIndexOf("_");
            var messageBarId = context.ParentComponentId.Remove(index + 1) + "error";

            // Each message-bar handler is retargeted to the parent context. Plain model-update
            // handlers also get a "changes saved" text naming the object's display name.
            foreach (var handler in updateMessageBars)
            {
                var typed = handler as UpdateModelWithResponseHandler;
                var typedUpdateModelHandler = handler as UpdateModelHandler;
                if (typedUpdateModelHandler != null)
                {
                    typedUpdateModelHandler.ContextId = context.ParentContextId;
                    typedUpdateModelHandler.ComponentId = messageBarId;

                    var messageBarProps = typedUpdateModelHandler.Value as MessageBarProps;
                    messageBarProps.Text = string.Format(Strings.ChangesSaved, objectSchema.DisplayName);
                }

                if (typed != null)
                {
                    typed.ContextId = context.ParentContextId;
                    typed.ComponentId = messageBarId;
                }
            }
        }
    }
}

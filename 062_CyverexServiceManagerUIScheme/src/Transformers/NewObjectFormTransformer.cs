/*
 * Fills in a NewObjectForm template for creating an object. It builds a schema for a new object
 * from a child context, sets the caption, appends generated input fields to the form's div and
 * wires the submit button. Transform is the entry point and CreateNewObjectComponents does the
 * work, choosing one of two footers. A top-level form gets an AjaxAction aimed at the object's /v0
 * path, while a form nested in another form's complex property gets a ClickAction that writes the
 * new model into the parent's list and then runs the cancel button's handler. The template must
 * hold a Text caption, a Div as its second component and a PrimaryButton, or
 * InvalidUISchemeException is thrown.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Ensure.That;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
   internal class NewObjectFormTransformer : TransformerBase, IUIComponentTransformer<NewObjectForm>
   {
      private readonly IEdmTypeToUIConverter edmTypeToUIConverter;
      private readonly IUIObjectSchemaFactory objectSchemaFactory;

      public NewObjectFormTransformer(ISchema edmScheme, IQueryFactory queryFactory, IExternalRequestService requestService, IEdmTypeToUIConverter edmTypeToUIConverter, IUIObjectSchemaFactory objectSchemaFactory, ILog log) : base(edmScheme, queryFactory, requestService, log)
      {
         EnsureArg.IsNotNull(edmTypeToUIConverter, nameof(edmTypeToUIConverter));
         this.edmTypeToUIConverter = edmTypeToUIConverter;
         this.objectSchemaFactory = objectSchemaFactory;
      }

      public async Task<NewObjectForm> Transform(NewObjectForm source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
      {
         EnsureArg.IsNotNull(source, nameof(source));

         // The schema is built from a child of the incoming context with form annotations enabled
         // and isNewObject set, and its context, properties and annotations feed every step below.
         var objectSchema = await objectSchemaFactory.Create(context.CreateChildContext(useFormAnnotations: true), isNewObject: true);

         return await CreateNewObjectComponents(source, objectSchema);
      }

      private static void TransformFormFooter(NewObjectForm source, UIObjectSchema objectSchema)
      {
         var primaryButton = source.Components.FindFirstComponent<PrimaryButton>();
         if (primaryButton == null)
         {
            throw new InvalidUISchemeException("NewObjectForm should contain PrimaryButton component");
         }

         if (primaryButton.Action is not AjaxAction ajaxAction)
         {
            throw new InvalidUISchemeException("NewObjectForm should contain AjaxAction");
         }

         // A last path segment with a dot after its first character marks a derived type. For
         // example, "Users" gives IndexOf -1 and the Url "/v0/Users", while "Users/ns.Admin" gives
         // 2, so the parent path from GetParentSchemePath is used. A dot at index 0 gives 0 and
         // does not count.
         bool isSubProperty = objectSchema.SchemePath.Split("/")?.LastOrDefault()?.IndexOf(".") > 0;

         var basePath = isSubProperty ? objectSchema.SchemePath.GetParentSchemePath() : objectSchema.SchemePath;
         ajaxAction.Url = $"/v0/{basePath}";

         if (isSubProperty)
         {
            // A derived type posts to its parent path, so the body names the concrete type through
            // @odata.type, taken from the last segment.
            ajaxAction.Body = $"{{\"@odata.type\":\"{objectSchema.SchemePath.GetLastPathSegment()}\"}}";
         }
      }

      public async Task<NewObjectForm> CreateNewObjectComponents(NewObjectForm source, UIObjectSchema objectSchema)
      {
         source.ODataType = objectSchema.Context.ODataType;
         var caption = source.Components.FindFirstComponent<Cyverex.ServiceManager.UIScheme.Core.Utilities.Text>();
         if (caption == null)
         {
            throw new InvalidUISchemeException("NewObjectForm should contain Text component");
         }

         if (!string.IsNullOrWhiteSpace(objectSchema.Context.ReturnParameters))
         {
            // A non-blank ReturnParameters means an existing list item is being edited, so the
            // EditProps resource text replaces the caption. Otherwise the template's own caption
            // is used as a format string with the schema name as {0}.
            caption.Value = string.Format(Strings.EditProps, objectSchema.Name);
         }
         else
         {
            caption.Value = string.Format(caption.Value, objectSchema.Name);
         }

         // The div is found by position: it must be the second top-level component, not just any
         // Div.
         var formDiv = source.Components.Skip(1).FirstOrDefault() as Div;
         if (formDiv == null)
         {
            throw new InvalidUISchemeException("NewObjectForm should contain div component");
         }

         IEnumerable<UIComponent> formFields = edmTypeToUIConverter.FromGeneralProperties(
              objectSchema.Context,
              objectSchema.EdmEntityType,
              objectSchema.GeneralProperties,
              objectSchema.EditableAnnotations,
              null);

         //Adding hidden object type field
         if (!string.IsNullOrWhiteSpace(source.ODataType))
         {
            // The hidden field is built with source.ODataType passed in and is bound to
            // objectType. Display.None keeps it out of view while the type stays part of the
            // model.
            var objectTypeField = edmTypeToUIConverter.FromPrimitiveProperty(
                 objectSchema.Context, "objectType", "", EdmPrimitiveTypeKind.String, false, true, true, false,
                 null, null, null, source.ODataType);

            objectTypeField.ModelProperty = "objectType";
            objectTypeField.Style = new CssStyle()
            {
               Display = Display.None
            };

            formFields = formFields.Concat(new[] { objectTypeField });
         }

         // Generated fields go after whatever the template's div already holds.
         formDiv.Components = formDiv.Components.Concat(formFields);

         // Only the first TextField in the div gets auto-focus, and that may be a template
         // component rather than a generated one.
         var textField = formDiv.Components.FindFirstComponent<TextField>();
         if (textField is not null)
         {
            textField.AutoFocus = true;
         }

         // The form's own ContextId wins over the parent context id. Level 2 or less, or an id
         // containing ctx_edit-form, selects the AJAX footer, but only when the context names no
         // complex property; anything else gets the child footer.
         string? contextId = source.ContextId ?? objectSchema.Context.ParentContextId;
         var level = contextId.GetContextLevel();
         var isFromClipboardContext = contextId.Contains("ctx_edit-form");
         if ((level <= 2 || isFromClipboardContext) && string.IsNullOrWhiteSpace(objectSchema.Context.ComplexPropertyName))
         {
            TransformFormFooter(source, objectSchema);
         }
         else
         {
            TransformChildFormFooter(source, objectSchema.Context);
         }

         // Complex properties are split into collections whose elements are structured types,
         // rendered by FromComplexCollection, and all the rest, rendered by FromComplexProperties.
         var complexStructuredCollection = objectSchema.ComplexProperties
              .Where(p => p.Type.IsCollection() && p.Type.Definition.AsElementType() is IEdmStructuredType);
         var simpleComplexProperties = objectSchema.ComplexProperties.Except(complexStructuredCollection);

         formDiv.Components = formDiv.Components.Concat(
              await edmTypeToUIConverter.FromComplexProperties(
                   source,
                   objectSchema.Context,
                   objectSchema.EdmEntityType,
                   simpleComplexProperties,
                   objectSchema.Annotations, null));

         var complexCollection = edmTypeToUIConverter.FromComplexCollection(
              objectSchema.Context,
              objectSchema.EdmEntityType,
              complexStructuredCollection,
              objectSchema.Annotations,
              null);

         formDiv.Components = formDiv.Components.Concat(complexCollection);

         if (objectSchema.SupportDeepInsert)
         {
            // With deep insert, navigation properties whose type is complex are rendered inline
            // like complex properties, under a further child context.
            var InlineProperties = objectSchema.NavigationProperties.Where(p => p.Type.Definition.TypeKind == EdmTypeKind.Complex);
            if (InlineProperties.Any())
            {
               var childContext = objectSchema.Context.CreateChildContext(useFormAnnotations: true);

               formDiv.Components = formDiv.Components.Concat(
                    await edmTypeToUIConverter.FromComplexProperties(
                         source,
                         childContext,
                         objectSchema.EdmEntityType,
                         InlineProperties,
                         objectSchema.Annotations, null));
            }
         }

         if (objectSchema.Context.UseFormAnnotations)
         {
            // OrderBy is a stable sort, so components with equal FormOrder keep the order in which
            // they were appended.
            formDiv.Components = formDiv.Components.OrderBy(c => c.FormOrder).ToArray();
         }

         return source;
      }

      private PrimaryButton GetSubmitButton(UIContainer source)
      {
         var primaryButton = source.Components.FindFirstComponent<PrimaryButton>();
         if (primaryButton == null)
         {
            throw new InvalidUISchemeException("NewObjectForm should contain PrimaryButton component");
         }

         return primaryButton;
      }

      /// <summary>
      /// Used when the form edits an item of a parent form's complex property instead of posting to
      /// the server.
      /// </summary>
      private void TransformChildFormFooter(UIContainer source, IUISchemeContext context)
      {
         var primaryButton = GetSubmitButton(source);
         var cancelButton = source.Components.FindComponent<DefaultButton>(b => b.Id.EndsWith("cancel-btn"));
         var clickAction = new ClickAction();
         if (clickAction == null)
         {
            throw new InvalidUISchemeException("NewObjectForm should contain AjaxAction");
         }

         // A null ReturnParameters adds a new item to the parent's list. Otherwise
         // ReturnParameters is parsed as the index of the item to update, so "3" gives
         // TargetItemIndex 3 and a non-numeric value makes int.Parse throw FormatException. Both
         // handlers target the parent of ParentContextId.
         Handler newModelHandler = context.ReturnParameters == null ?
              new AddModelToListHandler
              {
                 ComponentId = source.Id,
                 TargetContextId = context.ParentContextId.GetParentContext(),
                 TargetComponentId = context.ComplexComponentId,
                 TargetProperty = context.ComplexPropertyName
              } :
              new UpdateModelInListHandler
              {
                 ComponentId = source.Id,
                 TargetContextId = context.ParentContextId.GetParentContext(),
                 TargetComponentId = context.ComplexComponentId,
                 TargetProperty = context.ComplexPropertyName,
                 TargetItemIndex = int.Parse(context.ReturnParameters!)
              };


         // The batch runs the model handler first and then the cancel button's handler. This needs
         // a cancel button whose id ends in cancel-btn and whose action is a ClickAction; with any
         // other action type the cast throws.
         clickAction.Handler = new BatchHandler
         {
            Handlers = new Handler[]
            {
               newModelHandler,
               ((ClickAction)cancelButton.Action).Handler!
            }
         };
         primaryButton.Action = clickAction;
      }
   }
}

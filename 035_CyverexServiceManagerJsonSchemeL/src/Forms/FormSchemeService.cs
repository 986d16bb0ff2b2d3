/*
 * Builds UI schemes and JSON forms for existing objects from form annotations. Each public method
 * first asks formAnnotationsFactory for the service that matches context.IsAdminUI, then loads
 * object info by path. GetEditFormSchemeAsync assembles a title, actions, a separator and a pivot
 * of tabs. GetPropertySetFormAsync selects one property set, turns its properties into fields
 * through type-specific transformers, and submits by PUT to the object's API path. GetNewFormAsync
 * loads new-object info but returns an empty Scheme.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Navigation;
using Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Logic.Exceptions;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;
using Newtonsoft.Json;
using Ensure.That;
using Microsoft.OData.Edm;
using System.Security;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Forms;

internal class FormSchemeService : IFormSchemeService
{
    /// <summary>
    /// Scoped per request; its IsAdminUI flag picks the annotations service on every call.
    /// </summary>
    private readonly ISchemeRequestContext context;
    private readonly IFormAnnotationsFactory formAnnotationsFactory;
    private readonly IPropertyTransformerFactory propertyTransformerFactory;
    private readonly IActionsTransformer actionsTransformer;

    public FormSchemeService(ISchemeRequestContext context, IFormAnnotationsFactory formAnnotationsFactory,
        IPropertyTransformerFactory propertyTransformerFactory, IActionsTransformer actionsTransformer)
    {
        // Missing dependencies fail at construction instead of at first use.
        EnsureArg.IsNotNull(context, nameof(context));
        EnsureArg.IsNotNull(formAnnotationsFactory, nameof(formAnnotationsFactory));
        EnsureArg.IsNotNull(propertyTransformerFactory, nameof(propertyTransformerFactory));
        EnsureArg.IsNotNull(actionsTransformer, nameof(actionsTransformer));

        this.context = context;
        this.formAnnotationsFactory = formAnnotationsFactory;
        this.propertyTransformerFactory = propertyTransformerFactory;
        this.actionsTransformer = actionsTransformer;
    }

    public async Task<Scheme> GetEditFormSchemeAsync(string objectPath)
    {
        var info = await formAnnotationsFactory.GetService(context.IsAdminUI).GetExistingObjectInfoAsync(objectPath);

        // The third deconstructed value is discarded and not shown by the title control.
        var (title, titleReadOnly, _, descriptionReadOnly, facts) = info.ObjectTitleInfo;

        var titleControl = new ObjectTitle
        {
            TitleProperty = title,
            IsTitleReadonly = titleReadOnly,
            IsDescriptionReadonly = descriptionReadOnly,
            ObjectFacts = facts
        };

        var pivot = new Pivot
        {
            Items = info.PropertySets.Select(p =>
            {
                var navigation = p as NavigationCollectionView;

                // Navigation collections link to a content path for their navigation property;
                // other property sets link to an edit-form path named by their title.
                var path = navigation != null ? SchemeParts.GetContentPath(objectPath, navigation.Property.Name) :
                    SchemeParts.GetEditFormPath(objectPath, p.Title);

                var custom = p as CustomView;

                // A custom view replaces that path with objectPath/propertyName, so "orders/5"
                // with property "Lines" gives "orders/5/Lines", and it passes its view along.
                return new PivotItem
                {
                    HeaderText = p.Title,
                    SchemePath = custom != null ? $"{objectPath}/{custom.Property.Name}" : path,
                    CustomView = custom?.View,
                };
            })
        };
        
        var actions = actionsTransformer.Convert(info.ActionsInfo);

        // Null entries are filtered out, and the rest keep the order title, actions, separator,
        // pivot.
        var items = new UIItem?[] { titleControl, actions, new Separator(), pivot }.Where(i => i != null)!;

        return new Scheme { Items = items.ToArray() };
    }

    public async Task<JsonForm> GetPropertySetFormAsync(string objectPath, string? propertySetName)
    {
        var info = await formAnnotationsFactory.GetService(context.IsAdminUI).GetExistingObjectInfoAsync(objectPath);

        // Only PropertySetView entries qualify, so navigation collections and custom views can
        // never be chosen here.
        var propertySets = info.PropertySets.OfType<PropertySetView>();

        // With no name, the first property set is used; otherwise titles are matched ignoring
        // case.
        var propertySet = propertySetName == null
            ? propertySets.FirstOrDefault()
            : propertySets.FirstOrDefault(p => p.Title.Equals(propertySetName, StringComparison.OrdinalIgnoreCase));

        if (propertySet == null)
        {
            // Also thrown when the object has no PropertySetView at all, even if no name was
            // requested.
            throw new InvalidSchemePathException(string.Format(Strings.Strings.Error_InvalidPropertySetPath,
                objectPath, propertySetName));
        }

        var form = Array.Empty<FormField>();

        form = CreatePropertySet(propertySet, out bool isReadonlyForm);

        var refreshAction = new AjaxAction
        {
            Url = SchemeParts.GetApiPath(objectPath),
            Method = HttpMethods.PUT
        };
        // A 200 or 204 response to the PUT triggers a refresh on the client.
        refreshAction.AddResponseAction("200,204", Actions.Refresh());

        var scheme = new JsonForm
        {
            TargetType = info.fullTypeName,
            Items = form,
            Submit = refreshAction,
            Footer = isReadonlyForm ? null : new FormFooter { OkText = Strings.Strings.Save, CancelText = Strings.Strings.Cancel }
        };
        return scheme;
    }

    public async Task<Scheme> GetNewFormAsync(string typePath)
    {
        await formAnnotationsFactory.GetService(context.IsAdminUI).GetNewObjectInfoAsync(typePath);

        return new Scheme();
    }

    private FormField[] CreatePropertySet(PropertySetView propertySet, out bool isReadonlyForm)
    {
        var form = propertySet.Properties.Select(p =>
        {
            // The transformer is chosen by the property's type, and each property is transformed
            // separately.
            var transformer = propertyTransformerFactory.Create(p.Type);

            return transformer.Transform(p);
        });

        // The form counts as read-only when every named field that is not Text has ReadOnly set to
        // true. Fields [Text, A readonly, B ReadOnly null] give false because of B. A form with no
        // such fields is read-only.
        isReadonlyForm = !form.Where(i => i is not Text && !string.IsNullOrWhiteSpace(i.Name)).Any(i => i.ReadOnly != true);
        
        return form.ToArray();
    }
}

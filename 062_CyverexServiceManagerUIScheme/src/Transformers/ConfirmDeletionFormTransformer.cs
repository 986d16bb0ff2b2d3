/*
 * Fills in a confirm-deletion form for the scheme path in the context, using the entity type that
 * the query factory resolves for that path. The form's title text is formatted with that type's
 * display name. The form must have a Div as its second top-level component. The primary button's
 * batch action gets a template URL built from the scheme path. A required piece that is missing
 * raises InvalidUISchemeException, and the same source instance is returned, changed in place.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using log4net;
using Microsoft.OData.Edm;
using EnsureThat;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

/// <summary>
/// Только запросы к схеме
/// </summary>
internal class ConfirmDeletionFormTransformer : TransformerBase, IUIComponentTransformer<ConfirmDeletionForm>
{
    public ConfirmDeletionFormTransformer(ISchema edmScheme, IQueryFactory queryFactory,
        IExternalRequestService requestService, ILog log)
        : base(edmScheme, queryFactory, requestService, log)
    {
    }

    public async Task<ConfirmDeletionForm> Transform(ConfirmDeletionForm source,
        IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
    {
        EnsureArg.IsNotNull(source, nameof(source));
        var edmEntityType = QueryFactory.GetEdmEntityType(context.SchemePath);
        // Only the entity type's name is passed on, and it is used for the title.
        return await CreateComponents(source, context.SchemePath, edmEntityType.Name);
    }

    private static void TransformFormFooter(ConfirmDeletionForm source, string schemePath)
    {
        var button = source.Components.FindFirstComponent<PrimaryButton>();
        if (button == null)
        {
            throw new InvalidUISchemeException("NewObjectForm should contain PrimaryButton component");
        }

        if (button.Action is not BatchAjaxAction batchAction)
        {
            throw new InvalidUISchemeException("NewObjectForm should contain AjaxAction");
        }

        // The "{0}" stays literal as a per-item placeholder, so scheme path "orders" gives
        // "/v0/orders/{0}".
        batchAction.TemplateAction.Url = $"/v0/{schemePath}/" + "{0}";
    }

    private Task<ConfirmDeletionForm> CreateComponents(ConfirmDeletionForm source, string schemePath, string objectName)
    {
        // The title is found by matching the unformatted resource string, so a second run on the
        // same instance would not find it once the value has been formatted.
        var title = source.Components.FindComponent<Text>(
            t => t.Value == Strings.ConfirmDeleteTitle);
        if (title == null)
        {
            throw new InvalidUISchemeException("ConfirmDeletionForm should contain Text component");
        }

        title.Value = string.Format(title.Value, objectName.ToDisplayName());
        // A form with fewer than two top-level components yields null here and throws.
        var bodyDiv = source.Components.Skip(1).FirstOrDefault();
        if (bodyDiv is not Div )
        {
            throw new InvalidUISchemeException("ConfirmDeletionForm should contain div component");
        }

        TransformFormFooter(source, schemePath);

        // All work is synchronous, so the result is wrapped in a completed task.
        return Task.FromResult(source);
    }
}

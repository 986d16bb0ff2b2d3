/*
 * Builds the JSON form for an OData action or function identified by a path. Annotation data for
 * the path is loaded first, and a missing entry raises SchemeNotFoundException. Each operation
 * parameter is paired with the annotated form parameter of the same name, and a transformer chosen
 * by the parameter's type turns each pair into a form item. The submit target uses GET for
 * functions and POST for actions. Entity-bound operations post to a URL built from an
 * "{objectPath}" placeholder and the operation name; all other operations post to the action path.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Logic.Exceptions;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using EnsureThat;
using Microsoft.OData.Edm;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Content.Actions;

internal class ActionService : IActionService
{
    private readonly IActionAnnotationsService actionAnnotationsService;
    private readonly IPropertyTransformerFactory propertyTransformerFactory;

    public ActionService(IActionAnnotationsService actionAnnotationsService, IPropertyTransformerFactory propertyTransformerFactory)
    {
        EnsureArg.IsNotNull(actionAnnotationsService, nameof(actionAnnotationsService));
        EnsureArg.IsNotNull(propertyTransformerFactory, nameof(propertyTransformerFactory));

        this.actionAnnotationsService = actionAnnotationsService;
        this.propertyTransformerFactory = propertyTransformerFactory;
    }

    /// <summary>
    /// The form's target type is the full name of the operation's binding element type, and the
    /// title, description and footer texts come from the form annotation.
    /// </summary>
    public async Task<JsonForm> GetAsync(string actionPath)
    {
        var actionInfo = await this.actionAnnotationsService.GetAsync(actionPath);

        // The exception message is built from the requested path.
        if (actionInfo == null)
        {
            throw new SchemeNotFoundException(string.Format(Strings.Strings.Error_SchemeInvalid, actionPath));
        }

        // Cross join filtered by name. Parameters with no matching annotation produce no item, and
        // an annotation name that appears twice produces two items for one parameter. For example,
        // operation parameters a and b with annotations b and c yield a single item, for b. Items
        // keep the order of the operation parameters.
        var items = actionInfo.Operation.Parameters
            .SelectMany(p => actionInfo.FormInfo.Parameters, (p, a) => new { p, a })
            .Where(parameterAnnotation => parameterAnnotation.p.Name == parameterAnnotation.a.Name)
            .Select(parameterAnnotation => new
            {
                Operation = parameterAnnotation.p,
                Annotation = parameterAnnotation.a
            })
            .Select(p => this.propertyTransformerFactory.Create(p.Operation.Type).Transform(new PropertyDescriptions(
                CommonProperties: GetCommonProperties(p.Operation, p.Annotation),
                DecoratorsInfo: new DecoratorsInfo(null, null),
                CollectionProperties: null,
                Type: p.Operation.Type)))
            .ToArray();

        var actionType = actionInfo.Operation.IsFunction ? HttpMethods.GET : HttpMethods.POST;
        var path = actionInfo.Operation.Name;

        // The "{objectPath}" placeholder is passed through literally and is not resolved here.
        var actionUrl = actionInfo.Operation.BindingType.TypeKind == Microsoft.OData.Edm.EdmTypeKind.Entity
            ? SchemeParts.GetApiPath("{objectPath}", path)
            : SchemeParts.GetApiPath(actionPath);

        var jsonForm = new JsonForm
        {
            TargetType = actionInfo.Operation.BindingElementType.FullTypeName(),
            Title = actionInfo.FormInfo.Title,
            Description = actionInfo.FormInfo.Description,
            Footer = new FormFooter
            {
                OkText = actionInfo.FormInfo.OkText,
                CancelText = actionInfo.FormInfo.CancelText
            }
        };
        ((Scheme)jsonForm).Items = items;
        jsonForm.Submit = new AjaxAction
        {
            Url = actionUrl,
            Method = actionType
        };

        return jsonForm;
    }

    /// <summary>
    /// Required is the inverse of the parameter's IsOptional flag. HideWhenEmpty is left null, and
    /// every other setting is copied from the annotation.
    /// </summary>
    private static CommonProperties GetCommonProperties(OperationParam operation, OperationParamAnnotation paramAnnotation)
    {
        return new CommonProperties(
            Name: operation.Name,
            DisplayName: paramAnnotation.DisplayName,
            Readonly: paramAnnotation.ReadOnly,
            Required: !operation.IsOptional,
            HideWhenEmpty: null,
            Tooltip: paramAnnotation.Tooltip,
            Pattern: paramAnnotation.Pattern,
            PlaceHolder: paramAnnotation.Placeholder,
            IsPassword: paramAnnotation.Confidential,
            PossibleValues: paramAnnotation.PossibleValues,
            DefaultValue: paramAnnotation.DefaultValue,
            Picker: paramAnnotation.Picker);
    }
}

using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.DependencyInjection;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

/// <summary>
/// Action dialogs of the UI and JSON schemes over the service's own model (configuration module),
/// with the effective annotations the annotations store would return.
/// </summary>
public class ActionFormTests
{
    private static effectiveAnnotation Annotation(string target, params (string Term, object Value)[] terms)
    {
        var annotation = new effectiveAnnotation { target = target };
        foreach (var (term, value) in terms)
        {
            annotation.Set(term, value);
        }
        return annotation;
    }

    [Fact]
    public void ActionDialog_CancelTitleOnly_AndEnumValuesMatchingNoMember_BuildTheForm()
    {
        using var provider = QueryPipelineTests.BuildServices();
        var schema = provider.GetRequiredService<ISchema>();
        var check = schema.GetOperations(schema.GetEntityType("cyverex.graph.managedTenant"), true).Single(o => o.Name == "check");
        // The service type may only be a kind this build no longer has.
        var serviceType = new GraphObject(new Dictionary<string, object>
        {
            ["Name"] = "serviceType",
            ["PossibleValues"] = new[] { new GraphObject(new Dictionary<string, object> { ["Name"] = "Legacy", ["Value"] = 99L }) },
        });
        var annotations = new[]
        {
            Annotation(check.Signature, (ShortTerms.CancelButtonTitle, "Close"), (ShortTerms.ActionParameters, new[] { serviceType })),
        };

        // As the grid's command bar joins them: the specifier, then one form field per parameter.
        var specifier = check.ToSpecifier(annotations);
        var field = check.Parameters.Single(p => p.Name == "serviceType")
            .OperationParamToFormField(specifier.ParameterAnnotations.Single());

        Assert.Equal("Close", specifier.Footer?.CancelText);
        Assert.Empty(Assert.IsType<DropDownFieldAnnotation>(field).Options);
    }

    [Fact]
    public async Task JsonActionForm_ActionWhoseNameIsAPrefixOfAnother_GetsItsOwnAnnotation()
    {
        var annotations = Array.Empty<effectiveAnnotation>();
        var requests = FakeOf<IExternalRequestService>.Create((m, a) =>
            m.Name == nameof(IExternalRequestService.ExecuteActionAsync) ? Task.FromResult<object>(annotations) : null);
        using var provider = QueryPipelineTests.BuildServices(new ServiceCollection().AddAnnotationServices(), s => s.AddSingleton(requests));
        var schema = provider.GetRequiredService<ISchema>();
        var operations = schema.GetOperations(schema.GetEntityType("cyverex.graph.connectionCredential"), false).ToArray();
        // checkConsent is listed before check, as the store may list them.
        annotations = new[]
        {
            Annotation(operations.Single(o => o.Name == "checkConsent").Signature, (ShortTerms.DisplayName, "Check consent")),
            Annotation(operations.Single(o => o.Name == "check").Signature, (ShortTerms.DisplayName, "Check")),
        };

        var info = await provider.GetRequiredService<IActionAnnotationsService>().GetAsync("connectionCredentials('c1')/cyverex.graph.check");

        Assert.Equal("check", info.Operation?.Name);
        Assert.Equal("Check", info.DisplayName);
    }

    [Fact]
    public void SubmenuActionCopy_KeepsTheHandlersOfABatch()
    {
        // The add button's action is deep-copied for each subtype's submenu entry.
        var action = new ClickAction
        {
            Handler = new BatchHandler
            {
                Handlers = new List<Handler> { new UpdateModelHandler { ComponentId = "new-modal-holder", Property = "parameters", Value = "items/new" } },
            },
        };

        var copy = Assert.IsType<ClickAction>(ObjectCloner.Clone(action, true));

        var handler = Assert.IsType<UpdateModelHandler>(Assert.Single(Assert.IsType<BatchHandler>(copy.Handler).Handlers));
        Assert.Equal("items/new", handler.Value);
    }

    [Fact]
    public void DefaultClone_IsShallow()
    {
        var action = new ClickAction { Handler = new UpdateModelHandler { ComponentId = "grid", Property = "parameters", Value = "items/new" } };

        var copy = ObjectCloner.Clone<ClickAction>(action);

        Assert.NotSame(action, copy);
        Assert.Same(action.Handler, copy.Handler);
    }
}

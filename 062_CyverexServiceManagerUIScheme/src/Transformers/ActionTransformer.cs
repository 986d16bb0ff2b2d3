/*
 * Resolves one UI action for a scheme path that ends in an operation segment. GetAction splits the
 * path into an entity set part and an operation name. The name "addLink" goes to
 * CreateAddLinkAction, which builds a picker-based link action. Any other name is matched against
 * the entity type's operations and turned into exactly one grid command by the injected factory.
 * Effective annotations fetched through the request service feed both routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Extentions;

using Microsoft.OData.Edm;

using MoreLinq;


namespace Cyverex.ServiceManager.UIScheme.Transformers;

public class ActionTransformer : IActionTransformer
{
    private readonly IExternalRequestService requestService;
    private readonly ISchema scheme;
    private readonly IQueryFactory queryFactory;
    /// <summary>
    /// The factory takes the operations, entity type, annotations, context, parent context id and
    /// parent component id; its Create result must hold exactly one command.
    /// </summary>
    private readonly Func<OperationSpecifier[], IEdmEntityType, IEnumerable<effectiveAnnotation>, IUISchemeContext, string, string, IGridActionFactory> gridActionFactory;

    public ActionTransformer(
        IExternalRequestService requestService,
        ISchema scheme,
        IQueryFactory queryFactory,
        Func<OperationSpecifier[], IEdmEntityType, IEnumerable<effectiveAnnotation>, IUISchemeContext, string, string, IGridActionFactory> gridActionFactory)
    {
        this.requestService = requestService ?? throw new ArgumentNullException(nameof(requestService));
        this.scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
        this.queryFactory = queryFactory ?? throw new ArgumentNullException(nameof(queryFactory));
        this.gridActionFactory = gridActionFactory;
    }

    private async Task<ClickAction?> CreateAddLinkAction(string schemePath)
    {
        // Drops the final segment, so "Orders(1)/Items/addLink" becomes "Orders(1)/Items"; a path
        // without '/' makes this slice throw.
        schemePath = schemePath[..schemePath.LastIndexOf('/')];
        var parsedPath = queryFactory.CreatePath(schemePath);
        var annotationPaths = schemePath.GetEffectiveAnnotationsPath();
        var effectiveAnnotations = await requestService.ExecuteActionAsync(annotationPaths, null, null) as IEnumerable<effectiveAnnotation>;
        GraphObject? pickerAnnotation = null;
        // The picker definition is read only when the path ends in a navigation property. It is
        // looked up on the parent path's entity type, or on the property's declaring type when
        // that is null; without one, no action is returned.
        if (parsedPath?.LastNavigationProperty() is { } navProp)
            pickerAnnotation = navProp.GetTermValue<GraphObject>(parsedPath.GetParentPath().EntityType ?? navProp.DeclaringType, effectiveAnnotations, ShortTerms.PickerDefinition);

        if (pickerAnnotation is null)
            return null;

        var annotation = new QueryPickerAnnotation(pickerAnnotation);

        // Entity set paths are rewritten in place with a "v0/" prefix to match the save path,
        // which targets the navigation's OData $ref.
        annotation.EntitySets = annotation.EntitySets.Select(e =>
        {
            e.Path = $"v0/{e.Path}";
            return e;
        }).ToArray();


        return new ClickAction
        {
            Handler = new AddLinkHandler
            {
                SavePath = $"v0/{schemePath}/$ref",
                Picker = annotation
            }
        };
    }

    public async Task<UIAction?> GetAction(IUISchemeContext context)
    {
        var path = context.SchemePath;
        // "Orders/Cancel(Id=1)" gives entity set path "Orders" and action name "Cancel";
        // backslashes are replaced because Path.GetDirectoryName can return them.
        var entitySetPath = Path.GetDirectoryName(path)!.Replace("\\", "/");
        var actionName = Path.GetFileName(path).Split("(").First();
        var parsedPath = queryFactory.CreatePath(path);
        var edmEntityType = parsedPath.EntityType!;

        if (actionName == "addLink")
            return await CreateAddLinkAction(context.SchemePath);


        var effectiveAnnotations = await requestService.ExecuteActionAsync(entitySetPath.GetEffectiveActionAnnotationsPath(), null, null) as IEnumerable<effectiveAnnotation>;

        // Both GetOperations variants are searched, false first, and the first operation whose
        // full name matches case-insensitively wins.
        var action = scheme.GetOperations(edmEntityType, false).Concat(scheme.GetOperations(edmEntityType, true)).FirstOrDefault(a => a.FullName.Equals(actionName, StringComparison.OrdinalIgnoreCase))?.ToSpecifier(effectiveAnnotations);
        if (action == null)
        {
            throw new InvalidOperationException(string.Format("Path {0} is not valid", path));
        }

        // Overwrites the caller's context path with the entity set path before the factory reads
        // it.
        context.SchemePath = entitySetPath;
        var cmds = gridActionFactory(action != null ? new[] { action } : Array.Empty<OperationSpecifier>(), edmEntityType, effectiveAnnotations, context, context.ParentContextId, context.ParentComponentId).Create();

        // Any result other than exactly one command is rejected.
        if (cmds.Length != 1)
        {
            throw new InvalidUISchemeException(path);
        }

        return cmds[0].Action;
    }
}

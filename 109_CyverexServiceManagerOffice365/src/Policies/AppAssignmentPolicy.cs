using Flurl.Http;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Resources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed partial class AppAssignmentPolicy : Policy.Contracts.Policy
{
  private readonly IEdmEntityType appRoleAssignmentType;
  private readonly IEdmEntityType groupEntityType;
  private readonly IEdmEntityType userEntityType;
  private readonly IEdmEntityType principalEntityType;
  private readonly IRequestService requestService;
  private readonly Office365.Contracts.IPermissionsLookup permissionsLookup;
  private readonly IReaderFactory readerFactory;
  private readonly IQueryFactory queryFactory;
  private readonly IEdmNavigationProperty principalAppRoleAssignedTo;
  private readonly string[] appRoleProps;

  public AppAssignmentPolicy(
    log4net.ILog logger,
    IRequestService requestService,
    Office365.Contracts.IPermissionsLookup permissionsLookup,
    IQueryFactory queryFactory,
    IReaderFactory readerFactory,
    Schema.Contracts.ISchema schema)
    : base(logger, Policy.Contracts.PolicyType.Implementation, Policy.Contracts.BuiltinPolicyId.AppAssignment)
  {
    this.requestService = requestService;
    this.permissionsLookup = permissionsLookup;
    this.readerFactory = readerFactory;
    this.queryFactory = queryFactory;

    // commonly used objects from the schema
    this.appRoleAssignmentType = schema.GetEntityType("microsoft.graph.appRoleAssignment");
    this.groupEntityType = schema.GetEntityType("microsoft.graph.group");
    this.userEntityType = schema.GetEntityType("microsoft.graph.user");
    this.principalEntityType = schema.GetEntityType("microsoft.graph.servicePrincipal");
    this.principalAppRoleAssignedTo = schema.GetNavigationProperty(this.principalEntityType, "appRoleAssignedTo");

    // app role props in canonical form
    this.appRoleProps = new string[] { "va_resource", "va_principal", "va_appRoleName", "va_appRoleDescription", "va_appRoleClaim" };
  }

  public override async Task PreCreateAsync(CreateRequest request)
  {
    if (request.EntityType == this.appRoleAssignmentType)
    {
      // update assignment principal id and type
      this.UpdateAssignment(request);
      // Runs after UpdateAssignment, so the duplicate check sees the adjusted principal type and
      // id.
      await this.CheckAssignmentDuplicateAsync(request);
    }
    else if(this.IsVirtualAppRoleUpdateRequest(request))
    {
      // store requested state for reference
      var current = (request.Item.Get("va_appRoleAssignments") as IEnumerable<GraphObject>);
      if(current != null && current.Any())
      {
        // intended to be processed after creation
        request.Item.Remove("va_appRoleAssignments");
        request.SetPolicyData(this.Id, current);
      }
    }
  }

  public override async Task PostCreateAsync(CreateRequest request)
  {
    if (this.IsVirtualAppRoleUpdateRequest(request))
    {
      if (request.GetPolicyData(this.Id) is IEnumerable<GraphObject> requested && requested.Any())
      {
        // update assignments based on the diff between current and requested states
        // in case of post creation request, the created entity (if succeeded) is in the request scope
        // and not in the item scope (which reflects client's request)
        string path = request.CreatedEntity.GetObjectPath() ?? GraphPath.Build(request.Path.ToString(true), request.CreatedEntity?.GetId());
        await this.UpdateAppAssignmentsAsync(this.queryFactory.CreatePath(path), requested, request);
      }
    }
  }

  public override async Task PreModifyAsync(ModifyRequest request)
  {
    if (this.IsVirtualAppRoleUpdateRequest(request) && request is UpdateEntityRequest update)
    {
      // get requested state
      var requested = (update.Item.Get("va_appRoleAssignments") as IEnumerable<GraphObject>) ?? Array.Empty<GraphObject>();

      // update assignments based on the diff between current and requested states
      await this.UpdateAppAssignmentsAsync(request.Path, requested, request);

      // remove virtual prop from request
      update.Item.Remove("va_appRoleAssignments");
    }
  }

  public override async Task PreDeleteAsync(DeleteRequest request)
  {
    if (request.EntityType == this.appRoleAssignmentType)
    {
      // check if deletion is allowed
      await this.CheckAssignmentAsync(request.Path);
    }
  }

  public override Task PostSearchAsync(SearchRequest request)
  {
    if (this.IsVaAppRoleRequested(request))
    {
      // Virtual roles are built per page after the backend read, using batched child reads.
      request.SetPageReadHandler((IEnumerable<GraphObject> page, IGraphEnumerator enumerator) => this.ProcessAppRolePrincipalsAsync(page, request));
    }
    else if (request.EntityType == this.appRoleAssignmentType && request.Attributes.IsAllOrSelectedAnyOf(this.appRoleProps))
    {
      request.SetPageReadHandler((IEnumerable<GraphObject> page, IGraphEnumerator enumerator) => this.ProcessAppRolesAsync(page, request));
    }

    return Task.CompletedTask;
  }

  public override Task PreSearchAsync(SearchRequest request)
  {
    this.PreRead(request);
    return Task.CompletedTask;
  }

  public override Task PreGetAsync(GetObjectRequest request)
  {
    this.PreRead(request);
    return Task.CompletedTask;
  }

  public override async Task PostGetAsync(GetObjectRequest request)
  {
    if (this.IsVaAppRoleRequested(request))
    {
      // compute virtual app roles for the requested entity
      var entity = request.GetResponse()?.Item as GraphObject;
      if (entity != null)
      {
        var roles = await this.GetVirtualAppRolesAsync(request.Path);
        entity.Set("va_appRoleAssignments", roles, false);
      }
    }
    else if (request.EntityType == this.appRoleAssignmentType && request.Attributes.IsAllOrSelectedAnyOf(this.appRoleProps))
    {
      // convert native app role to virtual one as requested
      var entity = request.GetResponse()?.Item as GraphObject;
      if (entity != null)
      {
        await this.GetNativeRoleVaPropsAsync(entity, request.Path.GetTenantId(), this.GetQueriedAttrs(request.Attributes));
      }
    }
  }

  public override Task PostExecuteAsync(ActionRequest request)
  {
    if (request.IsMultiTarget && request.IsAnnotationRequest(this.appRoleAssignmentType) && request.Path.LastNavigationProperty() == this.principalAppRoleAssignedTo)
    {
      // clean up grid position for var_resource annotation. this is default posiotn showed in the UI (the very first)
      var annotations = request.GetResponse()?.Result as IEnumerable<effectiveAnnotation>;
      if (annotations != null)
      {
        var annotation = annotations.GetTargetAnnotation("microsoft.graph.appRoleAssignment/va_resource");
        // Dropping the grid position makes va_resource take the UI's default position, the first
        // column.
        annotation?.Remove(Schema.Contracts.Constants.ShortTerms.GridColumnPosition);
      }
    }

    return Task.CompletedTask;
  }

  private void PreRead(ReadRequest request)
  {
    // Only when specific attributes are selected. Selecting all already returns the source fields.
    if (request.Attributes.IsAnySelected && request.EntityType == this.appRoleAssignmentType && request.Attributes.IsAllOrSelectedAnyOf(this.appRoleProps))
    {
      // VA props are not read from the backend. force include required ones to compute them
      request.Attributes.AddSelected("resourceId");
      request.Attributes.AddSelected("resourceDisplayName");
      request.Attributes.AddSelected("principalId");
      request.Attributes.AddSelected("principalDisplayName");
      request.Attributes.AddSelected("principalType");
      request.Attributes.AddSelected("appRoleId");
    }
  }

  private async Task<appRoleAssignmentDetails[]> GetVirtualAppRolesAsync(IRequestPath entityPath)
  {
    // read native app role assignments of the entity
    var nativeAppRoles = (await this.requestService.SearchAllAsync(GraphPath.Build(entityPath.ToString(true), "appRoleAssignments")))?.ToArray();

    var assignment = await this.ConvertNativeRolesAsync(nativeAppRoles, entityPath.GetTenantId());

    return assignment;
  }

  private async Task<appRoleAssignmentDetails[]> ConvertNativeRolesAsync(IEnumerable<GraphObject> nativeAppRoles, string tenantId)
  {
    if (nativeAppRoles == null || !nativeAppRoles.Any())
    {
      return Array.Empty<appRoleAssignmentDetails>();
    }

    var appRoles = new List<appRoleAssignmentDetails>();

    // convert native roles to virtual ones
    foreach (var c in nativeAppRoles)
    {
      var assignment = await this.ConvertNativeRoleAsync(c, tenantId);
      if (assignment != null)
      {
        appRoles.Add(assignment);
      }
    }

    return appRoles.ToArray();
  }

  private async Task UpdateAppAssignmentsAsync(IRequestPath entityPath, IEnumerable<GraphObject> reqAssignments, Request request)
  {
    // The principal whose assignments are edited is the last key of the entity path. Created
    // records use it as principalId.
    string principalId = entityPath.LastKey;
    IEdmEntityType principalType = entityPath.EntityType;

    // primary group assignments may be indirect. in that case detail.principal.id points to the group
    // workaround for it is to update detailed auth records with actual principal info
    var assignments = reqAssignments
        .Select(c => c.ToDerivedType<appRoleAssignmentDetails>()) // convert into an instance of the derived class
        .Select(c => this.UpdatePrincipalId(c, principalType, principalId))
        .ToArray();

    // get the current state
    var currentAppRoles = await this.GetVirtualAppRolesAsync(entityPath);

    var results = new List<AssignmentUpdateResult>();

    // delete role assignments
    foreach (var existingRole in currentAppRoles.ToArray())
    {
      // find the same assignment which doesn't have to be fully matched
      // need to ensure we don't delete by principal id, but resource id and role id only so there is no record of requested number is wrong
      if (assignments.FindById(existingRole.id) == null
          && assignments.FirstOrDefault(c => IsResourceMatch(c, existingRole)) == null)
      {
        var result = await this.DeleteAssignmentAsync(existingRole, entityPath, request);
        if (result.Failure != null)
        {
          // remove from current app roles to not interference with create operations ahead
          // this way it is going to be recognized as a duplicate
          currentAppRoles = currentAppRoles.Where(c => c != existingRole).ToArray();
        }

        results.Add(result);
      }
    }

    // add new/update existing assignments
    foreach (var requestedAppRole in assignments)
    {
      var existingRole = currentAppRoles.FindById(requestedAppRole.GetId());
      if (existingRole != null)
      {
        if (IsResourceMatch(existingRole, requestedAppRole))
        {
          // already up to date
          this.logger.Info("App role is up to date " + AssignmentToString(requestedAppRole));
        }
        else
        {
          results.Add(await this.UpdateAssignmentAsync(requestedAppRole, entityPath, request));
        }
      }
      else if (currentAppRoles.FirstOrDefault(c => IsFullMatch(c, requestedAppRole)) != null)
      {
        // note: there is no point of updating if id and resource id match because the record is going to be the same
        this.logger.Info("Another fully matched app role is in place " + AssignmentToString(requestedAppRole));
      }
      else
      {
        // A match on resource and role only, with a different principal, is logged but still
        // created for this principal.
        if (currentAppRoles.FirstOrDefault(c => IsResourceMatch(c, requestedAppRole)) != null)
        {
          this.logger.Info("Another app role matched by resource is in place " + AssignmentToString(requestedAppRole));
        }

        results.Add(await this.CreateAssignmentAsync(requestedAppRole, entityPath, request));
      }
    }

    // If every result failed, the whole property is reported as failed and no partial or success
    // status follows. Ignored results count as succeeded here, since only Failure is checked.
    if (results.Any(c => c.Failure != null))
    {
      // check if at least one remains effective after partial failure and reset to initial state if not
      if (!results.Any(c => c.Succeeded))
      {
        request.ReportFailedProps("va_appRoleAssignments");
        return;
      }
    }

    // Ignored indirect (group-inherited) changes make the outcome partial even when nothing
    // failed.
    if (results.Any(c => c.Ignored || c.Failure != null))
    {
        request.ReportPartialProps("va_appRoleAssignments");
    }
    else
    {
        request.ReportSuccededProps("va_appRoleAssignments");
    }
  }

  private async Task<AssignmentUpdateResult> DeleteAssignmentAsync(appRoleAssignmentDetails assignment, IRequestPath entityPath, Request request)
  {
    var result = new AssignmentUpdateResult() { AppRole = assignment };
    var name = AssignmentToString(assignment);

    try
    {
      // A group-inherited record seen from a user or service principal can only be removed at the
      // group, so it is marked Ignored and reported as a warning, not deleted.
      if (this.IsIndirectAssignment(assignment, entityPath))
      {
        result.Ignored = true;
        await request.ReportMessageAsync(true, StringExtension.SafeFormat(Errors.Office_GroupAppAssignmentDeletionIgnored, name, assignment.principal.objectName), Schema.Contracts.severity.warning, "va_appRoleAssignments");
      }
      else
      {
        this.logger.Info("Deleting app assignment " + name);
        await this.requestService.DeleteAsync(GraphPath.Build(entityPath.ToString(true), "appRoleAssignments", assignment.id), ExecutionFlow.Sync);
      }
    }
    catch (Exception e)
    {
      this.logger.Warn($"Failed to delete app assignment " + name, e);
      await request.ReportMessageAsync(false, StringExtension.SafeFormat(Errors.Office_AppAssignmentDeletionFailed, name, e.Message), Schema.Contracts.severity.error, "va_appRoleAssignments", e);
      // The failure is recorded in the result, not rethrown, so the rest of the diff still runs.
      result.Failure = e;
    }

    return result;
  }

  private async Task<AssignmentUpdateResult> UpdateAssignmentAsync(appRoleAssignmentDetails assignment, IRequestPath entityPath, Request request)
  {
    var result = new AssignmentUpdateResult() { AppRole = assignment };
    var name = AssignmentToString(assignment);

    try
    {
      if (this.IsIndirectAssignment(assignment, entityPath))
      {
        result.Ignored = true;
        await request.ReportMessageAsync(true, StringExtension.SafeFormat(Errors.Office_GroupAppAssignmentUpdateIgnored, name, assignment.principal?.objectName), Schema.Contracts.severity.warning, "va_appRoleAssignments");
      }
      else
      {
        this.logger.Info("Updating app assignment " + name);

        var requestObject = new GraphObject();
        // A missing role id is sent as Guid.Empty, the same value ConvertNativeRoleAsync maps to
        // "Default access".
        requestObject.Set("appRoleId", assignment.appRoleId ?? Guid.Empty);

        // resourceId is set only when the link id parses as a Guid. Otherwise the backend keeps
        // its current resource.
        if (Guid.TryParse(assignment.resource.id, out Guid v))
        {
          requestObject.Set("resourceId", v);
        }

        await this.requestService.UpdateAsync(GraphPath.Build(entityPath.ToString(true), "appRoleAssignments", assignment.id), requestObject, true, ExecutionFlow.Sync);
      }
    }
    catch (Exception e)
    {
      this.logger.Warn($"Failed to update app assignment " + name, e);
      await request.ReportMessageAsync(false, StringExtension.SafeFormat(Errors.Office_AppAssignmentUpdateFailed, name, e.Message), Schema.Contracts.severity.error, "va_appRoleAssignments", e);
      result.Failure = e;
    }

    return result;
  }

  private async Task<AssignmentUpdateResult> CreateAssignmentAsync(appRoleAssignmentDetails assignment, IRequestPath entityPath, Request request)
  {
    var result = new AssignmentUpdateResult() { AppRole = assignment };
    var name = AssignmentToString(assignment);

    try
    {
      if (this.IsIndirectAssignment(assignment, entityPath))
      {
        result.Ignored = true;
        await request.ReportMessageAsync(true, StringExtension.SafeFormat(Errors.Office_GroupAppAssignmentCreateIgnored, name, assignment.principal?.objectName), Schema.Contracts.severity.warning, "va_appRoleAssignments");
      }
      else
      {
        var requestObject = new GraphObject();
        requestObject.Set("appRoleId", assignment.appRoleId ?? Guid.Empty);

        if (Guid.TryParse(assignment.resource.id, out Guid v))
        {
          requestObject.Set("resourceId", v);
        }

        // The principal comes from the path, not from the requested record, whose principal may
        // point to a group.
        requestObject.Set("principalId", entityPath.LastKey);

        this.logger.Info("Creating app assignment " + name);
        await this.requestService.CreateAsync(GraphPath.Build(entityPath.ToString(true), "appRoleAssignments"), requestObject, ExecutionFlow.Sync);
      }
    }
    catch (Exception e)
    {
      this.logger.Warn($"Failed to create app assignment " + name, e);
      await request.ReportMessageAsync(false, StringExtension.SafeFormat(Errors.Office_AppAssignmentCreationFailed, name, e.Message), Schema.Contracts.severity.error, "va_appRoleAssignments", e);
      result.Failure = e;
    }

    return result;
  }

  internal static string AssignmentToString(appRoleAssignmentDetails assignment)
  {
    // Null parts are skipped, so an empty or one-part name has no stray separator.
    var tmp = new string[] { assignment?.resource?.objectName, assignment?.appRoleName };
    return string.Join(" : ", tmp.Where(c => c != null));
  }

  private bool IsIndirectAssignment(appRoleAssignmentDetails assignment, IRequestPath entityPath)
  {
    var linkType = assignment.principal?.linkType;

    // An assignment is indirect only when it links to a group and the entity being edited is not a
    // group. On a group entity, group links are its own assignments.
    return linkType != null
      && linkType.Is("microsoft.graph.group") // this is not a true app role assignment but rather a mirror of the assignment from a parent (effective assignment)
      && entityPath.EntityType != this.groupEntityType; // trying to to make it effective via group (root) endpoint
  }

  private async Task GetNativeRoleVaPropsAsync(GraphObject nativeAppRole, string tenantId, QueriedAttrs queriedAttrs)
  {
    // ConvertNativeRoleAsync returns null only for a null input. The callers guard against that.
    var appRole = await this.ConvertNativeRoleAsync(nativeAppRole, tenantId);

    if (queriedAttrs.VaResource)
    {
      nativeAppRole.Set("va_resource", appRole.resource);
    }

    if (queriedAttrs.VaPrincipal)
    {
      nativeAppRole.Set("va_principal", appRole.principal);
    }

    if (queriedAttrs.VaAppRoleName)
    {
      nativeAppRole.Set("va_appRoleName", appRole.appRoleName);
    }

    if (queriedAttrs.VaAppRoleDescription)
    {
      nativeAppRole.Set("va_appRoleDescription", appRole.appRoleDescription);
    }

    if (queriedAttrs.VaAppRoleClaim)
    {
      nativeAppRole.Set("va_appRoleClaim", appRole.appRoleClaim);
    }
  }

  private async Task<appRoleAssignmentDetails> ConvertNativeRoleAsync(GraphObject nativeAppRole, string tenantId)
  {
    if (nativeAppRole == null)
    {
      return null;
    }

    var result = new appRoleAssignmentDetails();

    result.id = nativeAppRole.GetId();

    // get resource info
    var resourceId = nativeAppRole.Get<Guid>("resourceId", Guid.Empty);
    var resourceName = nativeAppRole.Get<string>("resourceDisplayName");

    if (resourceId != Guid.Empty)
    {
      result.resource = this.BuildSoftLink(resourceName, "microsoft.graph.servicePrincipal", "servicePrincipals", resourceId, tenantId);
    }

    // get principal info
    var principalId = nativeAppRole.Get<Guid>("principalId", Guid.Empty);
    var principalName = nativeAppRole.Get<string>("principalDisplayName");

    if (principalId != Guid.Empty)
    {
      var principalType = nativeAppRole.Get<string>("principalType");

      // Any other principalType leaves principal null. IsFullMatch then throws on principal.id for
      // such records.
      if (principalType.Is("User")) // user principal
      {
        result.principal = this.BuildSoftLink(principalName, "microsoft.graph.user", "users", principalId, tenantId);
      }
      else if (principalType.Is("Group")) // group principal
      {
        result.principal = this.BuildSoftLink(principalName, "microsoft.graph.group", "groups", principalId, tenantId);
      }
      else if (principalType.Is("ServicePrincipal")) // service principal
      {
        result.principal = this.BuildSoftLink(principalName, "microsoft.graph.servicePrincipal", "servicePrincipals", principalId, tenantId);
      }
    }

    var timestamp = nativeAppRole.Get("creationTimestamp");
    if (timestamp is DateTimeOffset tmstamp)
    {
      result.creationTimestamp = tmstamp.UtcDateTime;
    }

    var roleId = nativeAppRole.Get<Guid>("appRoleId", Guid.Empty);

    if(roleId != Guid.Empty)
    {
      result.appRoleId = roleId;

      // try querying for app roles
      var role = await this.permissionsLookup.GetAppRoleAsync(tenantId, resourceId, roleId);
      if(role != null)
      {
        // The name falls back to the claim value. Description and claim are kept only when they
        // differ from the name, so repeated text is not shown twice.
        result.appRoleName = role.DisplayName ?? role.Value;
        if(!StringExtension.Is(role.Description, result.appRoleName))
        {
          result.appRoleDescription = role.Description;
        }
        if(role.Value != result.appRoleName)
        {
          result.appRoleClaim = role.Value;
        }
      }
      else
      {
        // indicate that we failed
        result.appRoleName = roleId.ToString();
      }
    }
    else
    {
      // default role
      result.appRoleName = "Default access";
    }

    return result;
  }

  private bool IsAppTargetEntity(Request request)
  {
    return request.EntityType == this.userEntityType
        || request.EntityType == this.groupEntityType
        || request.EntityType == this.principalEntityType;
  }

  private bool IsVaAppRoleRequested(ReadRequest request)
  {
    // searching for user, group or service principal requesting app roles property (effective)
    if (this.IsAppTargetEntity(request)
        && ((request.Type == RequestType.InternalSearch && request.ParentRequest?.Type != RequestType.Batch) || request.Type == RequestType.Batch))
    {
      return request.Attributes.IsAllOrSelectedAnyOf("va_appRoleAssignments");
    }

    return false;
  }

  private bool IsVirtualAppRoleUpdateRequest(Request request)
  {
    // creating or updating a user, group or service principal with the virtual app roles property.
    // the submitted item is read, as PreCreateAsync removes the property from the request item
    var submitted = request is CreateRequest create ? create.OriginalItem : (request as UpdateEntityRequest)?.Item;
    return this.IsAppTargetEntity(request) && submitted?.IsValueSet("va_appRoleAssignments") == true;
  }

  private async Task ProcessAppRolesAsync(IEnumerable<GraphObject> page, SearchRequest request)
  {
    // queried attributes
    var attrs = GetQueriedAttrs(request.Attributes);

    // convert native app roles to virtual ones as requseted
    using (var enumerator = page.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        GraphObject approle = enumerator.Current;

        // for tenant scoped requests, use principal ID as tenant ID
        await this.GetNativeRoleVaPropsAsync(approle, request.Path.IsOfficePath() ? request.Path.GetTenantId() : request.Path.GetSegments().OfType<Microsoft.OData.UriParser.KeySegment>().First().Keys.First().Value.ToString(), attrs);
      }
    }
  }

  private async Task<IDictionary<string, IEnumerable<GraphObject>>> BatchReadAssignmentsAsync(IEnumerable<string> page, ReadRequest request, string appRoleNativeProperty)
  {
    var result = new ConcurrentDictionary<string, IEnumerable<GraphObject>>();
    // Keep at 20: responses of one batch are matched to entity ids by position, so each chunk must
    // fit in a single batch of the reader.
    int batchSize = 20; // must be at max, inner batch requests are in the same order and are cut by 20
    // A missing or non-positive parallelism setting falls back to one partition.
    int degree = Math.Max((request.GetParallelismDegree() ?? 1), 1);
    var basePath = request.Path.ToString(true);

    // group entity ids into batches processed in parallel
    await page.Batch(batchSize).PartitionAsync(degree, async (IEnumerable<string> chunk) =>
    {
      // build entity paths for batch reading of app roles. paths must be in the original order for correct correlation later on
      var paths = chunk.Select(entityId => GraphPath.Build(basePath, entityId, appRoleNativeProperty)).ToArray();

      // initiate batch read
      var batchReader = await this.readerFactory.StartBatchReadAsync(paths, null, 500, null, ExecutionFlow.Sync);

      // process results
      int idxEntity = 0;
      // One failed batch item is logged and skipped, so that entity gets no entry and keeps its
      // native appRoleAssignedTo value.
      while (idxEntity < paths.Length)
      {
        try
        {
          // find batch request by index (in the order it was sent in)
          var entityId = chunk.ElementAt(idxEntity);

          // read all items from the selected batch response
          var items = await batchReader.ReadAllAsync(idxEntity);

          // TryAdd keeps the first result when an entity id appears more than once in the page.
          result.TryAdd(entityId, items);
        }
        catch (Exception e)
        {
          this.logger.Warn("Failed to retrieve app assignments", e);
        }

        idxEntity++;
      }
    });

    return result;
  }

  private appRoleAssignmentDetails UpdateGroupAssignment(appRoleAssignmentDetails assignment, IEdmEntityType targetType, string targetPrincipalId)
  {
    var principalLinkType = assignment?.principal?.linkType;
    var principalId = assignment?.principal?.id;

    // primary group assignments may be indirect. in that case detail.principal.id points to the group
    // workaround for it is to update detailed auth records with actual principal info
    if (!principalLinkType.IsEmpty()
      && !principalId.IsEmpty()
      && principalLinkType.Is("microsoft.graph.group") // the assignment is on the group
      && targetType != this.groupEntityType) // and we're not reading it from the group endpoint
    {
      // logical adjustment
      if (targetType == this.userEntityType)
      {
        // A service principal target gets the service principal type. Any other non-group target
        // keeps the group type, and the id is then left unchanged.
        assignment.principal.linkType = "microsoft.graph.user";
      }
      else if (targetType == this.principalEntityType)
      {
        assignment.principal.linkType = "microsoft.graph.servicePrincipal";
      }

      this.logger.Warn($"Updating group assignment to " + assignment.principal.linkType);

      // update id as well
      this.UpdatePrincipalId(assignment, targetType, targetPrincipalId);
    }

    return assignment;
  }

  private appRoleAssignmentDetails UpdatePrincipalId(appRoleAssignmentDetails assignment, IEdmEntityType targetType, string targetPrincipalId)
  {
    var principalLinkType = assignment?.principal?.linkType;
    var principalId = assignment?.principal?.id;

    // primary group assignments may be indirect. in that case detail.principal.id points to the group
    // workaround for it is to update detailed auth records with actual principal info
    if (!principalLinkType.IsEmpty()
      && !principalId.IsEmpty()
      && principalLinkType.Is(targetType.FullTypeName())
      && !targetPrincipalId.IsIdEqual(principalId))
    {
      this.logger.Warn($"Updating principal ID. {principalId} > {targetPrincipalId}");
      assignment.principal.id = targetPrincipalId;
    }

    return assignment;
  }

  private void UpdateAssignment(CreateRequest request)
  {
    var entity = request.Item;
    var principalType = entity.Get<string>("principalType");
    var principalId = entity.Get("principalId");

    // update principal id and type
    if (!string.IsNullOrEmpty(principalType) && principalId is Guid && Guid.TryParse(request.Path.LastKey, out Guid value))
    {
      // The segment one step up from the end is the owner (user, group or service principal) whose
      // collection gets the new assignment.
      var scopedType = request.Path.GetReverseSegment(1).EdmType.AsElementType();

      if (principalType.Equals("Group") && scopedType != this.groupEntityType) // falls onto group, need to adjust for user or service principal
      {
        string nuprincipalType = null;

        if (scopedType == this.userEntityType)
        {
          nuprincipalType = "User";
        }
        else if (scopedType == this.principalEntityType)
        {
          nuprincipalType = "ServicePrincipal";
        }

        if (nuprincipalType != null)
        {
          this.logger.Info($"Updating app asigment principal. Type: {principalType} > {nuprincipalType} Id: {principalId} > {value}");
          entity.Set("principalType", nuprincipalType); // set expected value
        }
        else
        {
          this.logger.Warn("Unable to determine principal type " + scopedType.FullTypeName());
        }
      }

      // update principal Id
      if (value != (Guid)principalId)
      {
        entity.Set("principalId", value);

        this.logger.Warn($"Updating principal ID. {principalId} > {value}");
      }
    }
    else
    {
      // missing props
      this.logger.Warn($"Unable to determine app assignment parameters. Path: {request.Path} Type: {principalType} Id: {principalId}");
    }
  }

  private async Task CheckAssignmentAsync(IRequestPath path)
  {
    Exception failure = null;

    try
    {
      // check specific assignment
      await this.requestService.GetAsync(path.ToString(true), flow: ExecutionFlow.LocalRetrievalOnly);
    }
    catch (Exception e)
    {
      this.logger.Warn($"Unable to retreive app assignment {path} : {e.Message}");
      failure = e;
    }

    if (failure is UnsupportedQueryException)
    {
      var item = await this.FindAssignmentAsync(path);
      // If the assignment can't be found in the parent list, deletion is not blocked.
      if (item == null)
      {
        return;
      }

      var principalType = item.Get<string>("principalType");
      var principalName = item.Get<string>("principalDisplayName") ?? item.Get<string>("principalId");

      this.logger.Warn("Found an app assignment. Original principal: " + principalName + " Type: " + principalType);

      // second chance in case of retrieval failure
      if (!string.IsNullOrEmpty(principalType)
          && principalType.Equals("Group")) // would be falling back to the group assignment
      {
        throw new UnableRemoveAppAssignmentException(StringExtension.SafeFormat(Errors.Office_UnableRemoveAppAssignment, principalName), failure);
      }
    }
  }

  private async Task<GraphObject> FindAssignmentAsync(IRequestPath path)
  {
    try
    {
      // workaround: find item in parent collection to discover its principal type
      return (await this.requestService.SearchAllAsync(path.RemoveLastSegment().ToString(true)))
          .FirstOrDefault(item => item.GetId().IsIdEqual(path.LastKey));
    }
    catch (Exception e)
    {
      this.logger.Warn($"Unable to enum app assignments {path} : {e.Message}");
    }

    return null;
  }

  private async Task CheckAssignmentDuplicateAsync(CreateRequest request)
  {
    // The exception is kept and thrown after the try, so a lookup failure only logs and allows the
    // create, while a found duplicate always stops it.
    Exception exception = null;

    try
    {
      var principalType = request.Item.Get<string>("principalType");
      var principalId = request.Item.Get<Guid>("principalId", Guid.Empty);
      var roleId = request.Item.Get<Guid>("appRoleId", Guid.Empty);
      var resourceId = request.Item.Get<Guid>("resourceId", Guid.Empty);

      this.logger.Info($"Checking app assignment duplicates. Principal: {principalId} App: {resourceId} Role: {roleId}");

      foreach (var assignment in await this.requestService.SearchAllAsync(request.Path.ToString(true)))
      {
        // A duplicate needs equal principal type, principal, role and resource. Missing Guids
        // compare as Guid.Empty.
        if (assignment.Get<string>("principalType") == principalType
          && assignment.Get<Guid>("principalId") == principalId
          && assignment.Get<Guid>("appRoleId") == roleId
          && assignment.Get<Guid>("resourceId") == resourceId)
        {
          // duplicate found
          exception = new AppAssignmentDuplicateException(assignment.Get<string>("principalDisplayName"), assignment.Get<string>("resourceDisplayName"));
          this.logger.Warn($"App is already assigned. {request.Path} : {exception.Message}");
          break; // no way we can proceed with the duplicated record
        }
      }
    }
    catch (Exception e)
    {
      this.logger.Warn($"Unable to enum app assignments {request.Path} : {e.Message}");
    }

    if (exception != null)
    {
      throw exception;
    }
  }

  private async Task ProcessAppRolePrincipalsAsync(IEnumerable<GraphObject> incomingPage, SearchRequest request)
  {
    // fetch native items
    var page = incomingPage.ToArray();

    // tenant of the requested entities
    string tenantId = request.Path.GetTenantId();

    // retrieve children based on parent's IDs
    var results = await this.BatchReadAssignmentsAsync(page.Where(c => !c.IsDeltaRemoved() && !c.IsNotNullValue("deletedDateTime")).Select(c => c.GetId()), request, "appRoleAssignedTo");

    // process app role and replace native, but derived from GraphObject type with virtualized assignement specific type
    // as well as add new properties. causes problems with the property behavior attempting to serialize GraphObject (list) in place of appRoleAssignmentDetails (list) for some reason
    foreach (var app in page)
    {
      var appId = app.GetId();

      if (results.TryGetValue(appId, out IEnumerable<GraphObject> nativeAppRoleAssignedTo))
      {
        app.Set("appRoleAssignedTo", await this.ConvertNativeRolesAsync(nativeAppRoleAssignedTo, tenantId));
      }
    }
  }

  private QueriedAttrs GetQueriedAttrs(IQueryAttributes attrs)
  {
    return new QueriedAttrs
    {
      VaResource = attrs.IsAllOrSelectedAnyOf("va_resource"),
      VaPrincipal = attrs.IsAllOrSelectedAnyOf("va_principal"),
      VaAppRoleName = attrs.IsAllOrSelectedAnyOf("va_appRoleName"),
      VaAppRoleClaim = attrs.IsAllOrSelectedAnyOf("va_appRoleClaim"),
      VaAppRoleDescription = attrs.IsAllOrSelectedAnyOf("va_appRoleDescription")
    };
  }

  internal class AssignmentUpdateResult
  {
    internal appRoleAssignmentDetails AppRole { get; set; }

    internal Exception Failure { get; set; }

    internal bool Succeeded
    {
      get { return this.Failure == null; }
    }

    internal bool Ignored { get; set; }
  }

  internal static bool IsResourceMatch(appRoleAssignmentDetails left, appRoleAssignmentDetails right)
  {
    // Throws if either side has no resource link. That happens for records with resourceId
    // Guid.Empty.
    return left.resource.id.IsIdEqual(right.resource.id)
      && left.appRoleId == right.appRoleId;
  }

  internal static bool IsFullMatch(appRoleAssignmentDetails left, appRoleAssignmentDetails right)
  {
    return IsResourceMatch(left, right)
      && left.principal.id.IsIdEqual(right.principal.id);
  }

  private string HostPath(string entitySet, string id, string tenantId)
  {
    if(id == null)
    {
      // A null id gives the literal path "undefined". BuildSoftLink never passes null.
      return "undefined";
    }

    return GraphPath.Build(GraphPath.MsGraphTenants, tenantId, entitySet, id);
  }

  private softLink BuildSoftLink(string name, string type, string entitySet, Guid entityId, string tenantId)
  {
    if(entityId == Guid.Empty)
    {
      return null;
    }

    var id = entityId.ToString();
    return new softLink
    {
      id = id,
      objectPath = this.HostPath(entitySet, id, tenantId),
      objectName = name ?? id,
      linkType = type
    };
  }

  internal class QueriedAttrs
  {
    internal bool VaResource { get; set; }

    internal bool VaPrincipal { get; set; }

    internal bool VaAppRoleName { get; set; }

    internal bool VaAppRoleDescription { get; set; }

    internal bool VaAppRoleClaim { get; set; }
  }
}

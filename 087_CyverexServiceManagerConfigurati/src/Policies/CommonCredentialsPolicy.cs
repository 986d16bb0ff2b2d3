/*
 * Guards creation, modification and the "check" action for credential entities, meaning any entity
 * type equal to or derived from connectionCredential. Create and modify both trim the name, reject
 * a second credential with the same name and type, and refuse a password credential without a
 * password or a token credential without a refresh token. For generic credentials the validation
 * messages, the consolidated state and the check time are stamped onto the written item. The
 * "check" action reloads the stored credential, validates it again and writes the outcome back
 * through the request service. After an annotation request, the credential's type property is
 * marked read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration.Policies
{
  /// <summary>
  /// Policy to handle common credentials creation.
  /// </summary>
  internal sealed partial class CommonCredentialsPolicy : Policy.Contracts.Policy
  {
    /// <summary>
    /// Resolved once in the constructor; every entry point compares the request's entity type
    /// against it.
    /// </summary>
    private readonly IEdmEntityType credType;
    private readonly IRequestService requestService;
    /// <summary>
    /// Initializes an instance of the type <see cref="CommonCredentialsPolicy" /> class.
    /// </summary>
    /// <param name="logger">The logger to use.</param>
    /// <param name="schema">The schema to use.</param>
    /// <param name="requestService">The request service to use.</param>
    public CommonCredentialsPolicy(ILog logger, ISchema schema, IRequestService requestService) : base(logger, PolicyType.PreProcess, BuiltinPolicyId.CommonCredentials) { credType = schema.GetEntityType("cyverex.graph.connectionCredential"); this.requestService = requestService; }

    /// <inheritdoc/>
    public override async Task PreCreateAsync(CreateRequest request)
    {
      if (!request.EntityType.IsEqualOrDerivedFrom(credType)) return;
      var creds = request.Item;
      var name = creds.GetName();
      if (!string.IsNullOrEmpty(name))
      {
        // Trimming happens before the duplicate search, so " prod " is stored and matched as
        // "prod".
        creds.SetName(name.Trim());
      }
      var existingCreds = await FindExistingAsync(request.Item);
      // On create, any match is a conflict because the new item has no stored record yet.
      if (existingCreds.Any()) throw new ConflictException(Errors.Cred_AlreadyExists);
      var type = creds.Get<credentialType>("type", credentialType.undefined);
      var messages = await ValidateGenericCredentialsAsync(request.Item);

      // Distinct keeps repeated messages to one line each in the joined error text.
      var messagesToReturn = messages.Where(c => c.severity == severity.error);
      if (messagesToReturn.Any())
      {
        throw new BadRequestException(string.Join(Environment.NewLine, messagesToReturn.Select(c => c.message).Distinct()));
      }

      // only generic credentials will get here as other types of credentials are not creatable 
      if (type == credentialType.generic)
      {
        creds.Set("messages", messages, true);
        creds.Set("state", messages.ConsolidateSeverity(), false);
        creds.Set("lastChecked", DateTime.UtcNow, false);
      }
    }

    /// <inheritdoc/>
    public override async Task PreModifyAsync(ModifyRequest request)
    {
      if (request is UpdateEntityRequest updateRequest && request.EntityType.IsEqualOrDerivedFrom(credType))
      {
        var update = updateRequest.Item;
        var name = update.GetName();
        if (!string.IsNullOrEmpty(name))
        {
          update.SetName(name.Trim());
        }
        // The update holds only the changed properties. Merging it into the stored copy lets the
        // duplicate check and validation see the full resulting credential, including the name
        // trimmed just above.
        GraphObject credentials = await requestService.GetAsync(GraphPath.Build(GraphPath.Credentials, request.Path.LastKey), null, null, ExecutionFlow.Internal);
        credentials.Merge(update, true);
        // The search runs only when name, type or objectType is in the update, because no other
        // change can create a new duplicate.
        if (HasUniquePropsChanges(update))
        {
          var existingCreds = await FindExistingAsync(credentials);
          // The stored record of the credential being edited matches its own name and type, so its
          // id is excluded from the conflict check.
          if (existingCreds.Any(c => !c.GetId().IsIdEqual(request.Path.LastKey))) throw new ConflictException(Errors.Cred_AlreadyExists);
        }
        // This local shadows the field and is read from the merged object, so a type changed by
        // this update is the one that counts.
        var credType = credentials.Get<credentialType>("type", credentialType.undefined);
        var messages = await ValidateGenericCredentialsAsync(credentials);
        var messagesToReturn = messages.Where(c => c.severity == severity.error);
        if (messagesToReturn.Any())
        {
          throw new BadRequestException(string.Join(Environment.NewLine, messagesToReturn.Select(c => c.message).Distinct()));
        }

        // only generic credentials will get here as other types of credentials are not modifiable 
        if (credType == credentialType.generic)
        {
          // These are set on the update rather than the merged copy, so they are persisted along
          // with the modification.
          update.Set("messages", messages, true);
          update.Set("state", messages.ConsolidateSeverity(), false);
          update.Set("lastChecked", DateTime.UtcNow, false);
        }
      }
    }

    /// <inheritdoc/>
    public override async Task PreExecuteAsync(ActionRequest request)
    {
      if (request.EntityType.IsEqualOrDerivedFrom(credType) && request.Action == "check")
      {
        // The path ends in the action segment. Dropping that segment leaves the credential path,
        // whose last key is the id.
        string credentialId = request.Path.RemoveLastSegment().LastKey;
        var credentials = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Credentials, credentialId), null, null, ExecutionFlow.PostProcess, true);
        if (credentials == null)
        {
          var extendedPath = request.Path.RemoveLastSegment();
          logger.WarnFormat("Credentials not found. Path: {0}", extendedPath);    
          throw new ObjectNotFoundException(extendedPath);
        }

        var credType = credentials.Get<credentialType>("type", credentialType.undefined);
        if (credType == credentialType.generic)
        {
          var result = await CheckGenericCredentialsAsync(credentials);
          // Setting the handler id and result answers the action here. Non-generic credentials
          // leave the request unanswered.
          request.SetHandlerId(Id);
          request.SetResult(result);
        }
      }
    }

    /// <inheritdoc/>
    public override Task PostExecuteAsync(ActionRequest request)
    {
      if (request.IsAnnotationRequest())
      {
        HandleReadonlyAnnotation(request);
      }
      return Task.CompletedTask;
    }

    /// <summary>
    /// The kind of credential is recognised either by its runtime class or by an objectType string
    /// compared case-insensitively, so a plain GraphObject such as the merged copy still matches.
    /// Any other object yields an empty array. The work is synchronous and wrapped in a completed
    /// task.
    /// </summary>
    private Task<messageItem[]> ValidateGenericCredentialsAsync(GraphObject credentials)
    {
      var errorMessages = new List<messageItem>();
      if (credentials is passwordCredential || StringComparer.OrdinalIgnoreCase.Equals(credentials.Get<string>("objectType"), "cyverex.graph.passwordCredential"))
      {
        if (string.IsNullOrEmpty(credentials.Get<string>("password")))
        {
          var messageItem = new messageItem()
          {
            dateTime = DateTime.UtcNow,
            message = Messages.Creds_PasswordMissing,
            severity = Schema.Contracts.severity.error
          };
          errorMessages.Add(messageItem);
        }
      }
      else if (credentials is tokenCredential || StringComparer.OrdinalIgnoreCase.Equals(credentials.Get<string>("objectType"), "cyverex.graph.tokenCredential"))
      {
        if (string.IsNullOrEmpty(credentials.Get<string>("refreshToken")))
        {
          var messageItem = new messageItem()
          {
            dateTime = DateTime.UtcNow,
            message = Messages.Creds_TokenMissing,
            severity = Schema.Contracts.severity.error,
          };
          errorMessages.Add(messageItem);
        }
      }

      return Task.FromResult(errorMessages.ToArray());
    }

    private async Task<messageItem[]> CheckGenericCredentialsAsync(GraphObject credentials)
    {
      messageItem[] result = await ValidateGenericCredentialsAsync(credentials);
      // The outcome is persisted with a separate update before the messages are returned as the
      // action result.
      await UpdateCredentialsStateAsync(credentials.GetId(), result, result.ConsolidateSeverity());

      return result;
    }

    private async Task UpdateCredentialsStateAsync(string credentialsId, messageItem[] messages, severity severity)
    {
      var graphObject = new GraphObject();
      graphObject.Set("messages", messages, true);
      graphObject.Set("state", severity, false);
      graphObject.Set("lastChecked", DateTime.UtcNow, false);

      await requestService.UpdateAsync(GraphPath.Build(GraphPath.Credentials, credentialsId), graphObject, true, ExecutionFlow.PostProcess);
    }

    private bool IsGenericCredentials(IEdmEntityType entityType, GraphObject credentials)
    {
      return entityType.IsEqualOrDerivedFrom(credType) && credentials != null && credentials.Get<credentialType>("type", credentialType.undefined) == credentialType.generic;
    }

    private void HandleReadonlyAnnotation(ActionRequest request)
    {
      // Anything other than a sequence of effectiveAnnotation becomes null, and the response is
      // then left untouched.
      var annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
      var result = annotations?.ToList();
      if (result == null) return;
      if (!request.EntityType.IsEqualOrDerivedFrom(credType) || request.Path.RemoveLastSegment().IsMultiTarget)
      {
        // if the credentials manager returns all annotations no need to add anything.
        return;
      }
      // The target names the entity's full type name followed by "/type", for example "<full type
      // name>/type".
      var target = request.EntityType.FullTypeName() + "/type";
      var annotation = result.FirstOrDefault(c => c.target == target);
      if (annotation == null)
      {
        annotation = new effectiveAnnotation
        {
          target = target
        };
        // When no annotation targets the type property yet, one is created and appended to the
        // copied list.
        result.Add(annotation);
      }

      // The copied list replaces the response result, so the read-only flag reaches the caller.
      annotation.Set(Schema.Contracts.Constants.ShortTerms.ReadOnly, true, false);
      request.SetResult(result);
    }

    private async Task<List<GraphObject>> FindExistingAsync(GraphObject credentials)
    {
      // A duplicate is a stored credential of the same type under the same name.
      var name = credentials.GetName();
      if (string.IsNullOrEmpty(name)) return new List<GraphObject>();
      // The type is read with undefined as the default when it is missing. For name "prod" and
      // type generic, the filter reads name eq 'prod' and type eq 'generic'. The name goes through
      // UriHelper.EscapeValue before it is placed inside the quotes.
      var filter = $"name eq '{UriHelper.EscapeValue(name)}' and type eq '{credentials.Get<credentialType>("type", credentialType.undefined)}'";
      // Only id, name and type are fetched, which is enough to count matches and compare ids.
      return await requestService.SearchAllAsync(GraphPath.Credentials, new[] { "id", "name", "type" },
        new[] { new FilterOption(filter) }, ExecutionFlow.Internal);
    }

    private bool HasUniquePropsChanges(GraphObject credentials)
    {
      // A null update counts as no change.
      return credentials != null && (credentials.IsValueSet("name") || credentials.IsValueSet("type") || credentials.IsValueSet("objectType"));
    }
  }
}

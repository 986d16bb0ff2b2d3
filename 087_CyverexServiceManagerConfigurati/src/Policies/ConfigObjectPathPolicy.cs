using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration.Policies
{
  /// <summary>
  /// A policy that sets internal configuration path of read objects.
  /// </summary>
  internal sealed class ConfigObjectPathPolicy : Policy.Contracts.Policy
  {
    private readonly IEdmEntityType managedSystemType;
    private readonly IEdmEntityType credentilsType;
    /// <summary>
    /// Initializes an instance of the type <see cref="ConfigObjectPathPolicy" /> class.
    /// </summary>
    /// <param name="logger">The logger to use.</param>
    /// <param name="schema">The schema to use.</param>
    public ConfigObjectPathPolicy(ILog logger, ISchema schema) : base(logger, PolicyType.PostProcess, BuiltinPolicyId.ConfigObjectPath)
    {
      managedSystemType = schema.GetEntityType("cyverex.graph.managedSystem");
      credentilsType = schema.GetEntityType("cyverex.graph.connectionCredential");
    }

    /// <inheritdoc/>
    public override Task PreGetAsync(GetObjectRequest request)
    {
      // we need objectType to set proper objectPath
      // is after read policies there is no more objectType set to just select it on firest pipline
      PrepareRequest(request);
      return base.PreGetAsync(request);
    }

    /// <inheritdoc/>
    public override Task PreSearchAsync(SearchRequest request)
    {
      // we need objectType to set proper objectPath
      // is after read policies there is no more objectType set to just select it on firest pipline
      PrepareRequest(request);
      return base.PreSearchAsync(request);
    }

    /// <inheritdoc/>
    public override Task PostCreateAsync(Provider.Contracts.Requests.CreateRequest request)
    {
      SetPath(request.CreatedEntity, request.Path);
      return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public override Task PostGetAsync(GetObjectRequest request)
    {
      if (IsPropertyRequested(request))
      {
        // The response item is cast directly, so this assumes a get request always returns an
        // entity response.
        SetPath(((EntityRequestResponse)request.GetResponse()).Item, request.Path);
      }

      return Task.CompletedTask;
    }

    private void SetPath(GraphObject entity, Provider.Contracts.Query.IRequestPath requestPath)
    {
      // A path that is already set is kept, so an upstream handler's value wins.
      if (entity != null && !entity.IsValueSet("objectPath"))
      {
        // Types are compared by reference to the schema instances, so only the exact managedSystem
        // type matches, not derived ones.
        if (requestPath.EntityType == managedSystemType)
        {
          var type = entity.GetObjectType();
          if (type != null && type.Equals("cyverex.graph.managedTenant"))
          {
            // Tenants are addressed under the tenants root; partitions get the domains root. Any
            // other managed system type gets no path.
            entity.SetObjectPath(Provider.Contracts.GraphPath.Tenants + "/" + entity.GetId());
          }
          else if (type != null && type.Equals("cyverex.graph.managedPartition"))
          {
            entity.SetObjectPath(Provider.Contracts.GraphPath.Domains + "/" + entity.GetId());
          }
        }
        else if (requestPath.EntityType == credentilsType)
        {
          if (entity.IsPasswordCredential())
          {
            // Credential paths add the concrete type segment, for example "<credentials
            // root>/42/cyverex.graph.passwordCredential" for id 42.
            entity.SetObjectPath($"{Provider.Contracts.GraphPath.Credentials}/{entity.GetId()}/cyverex.graph.passwordCredential");
          }
          else if (entity.IsTokenCredential())
          {
            entity.SetObjectPath($"{Provider.Contracts.GraphPath.Credentials}/{entity.GetId()}/cyverex.graph.tokenCredential");
          }
        }
      }
    }

    private bool IsPropertyRequested(ReadRequest request)
    {
      // Selected-or-default also covers reads with no explicit selection, which return objectPath
      // by default.
      return request.Attributes.IsSelectedOrDefault("objectPath");
    }

    private void PrepareRequest(ReadRequest request)
    {
      // SetPath needs id and objectType to build the path, so they are added to the selection
      // whenever objectPath will be returned, even if the caller did not ask for them.
      if (IsPropertyRequested(request))
      {
        if (!request.Attributes.IsSelectedOrDefault("id"))
        {
          request.Attributes.AddSelected("id");
        }

        if (!request.Attributes.IsSelectedOrDefault("objectType"))
        {
          request.Attributes.AddSelected("objectType");
        }
      }
    }
  }
}

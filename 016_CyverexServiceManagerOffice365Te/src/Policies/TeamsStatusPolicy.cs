/*
 * Fills a computed teamsStatus value on Office group objects that are read or created through the
 * service. On get and search, the pre hooks add resourceProvisioningOptions to the selected
 * attributes when teamsStatus is wanted, so the post hooks have the data to derive it. After
 * create, get (including expanded navigation values) and collection-returning actions, each object
 * typed microsoft.graph.group gets teamsStatus connected when its provisioning options contain
 * "Team", and notConnected otherwise. The group entity type is looked up once from the schema and
 * compared with each request's entity type.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using log4net;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Teams;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Teams.Policies
{
    /// <summary>
    /// Policy to set teams status.
    /// </summary>
    internal sealed class TeamsStatusPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Group entity type from the schema; IsPropertyRequested and PrepareRequest compare
        /// request entity types against it.
        /// </summary>
        private readonly IEdmEntityType groupType;

        /// <summary>
        /// Intiailizes a new instance of <see cref="TeamsStatusPolicy"/>.
        /// </summary>
        /// <param name="logger">A logger instance.</param>
        /// <param name="schema">The schema</param>
        public TeamsStatusPolicy
        (
            ILog logger,
            ISchema schema
        )
            : base(logger, PolicyType.Request, BuiltinPolicyId.TeamsStatus)
        {
            this.groupType = schema.GetEntityType("microsoft.graph.group");
        }

        ///<inheritdoc/> 
        public override Task PreGetAsync(GetObjectRequest request)
        {
            PrepareRequest(request);

            return Task.CompletedTask;
        }

        ///<inheritdoc/> 
        public override Task PreSearchAsync(SearchRequest request)
        {
            PrepareRequest(request);

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override Task PostCreateAsync(CreateRequest request)
        {
            // A create response is not a delta, so a created group without
            // resourceProvisioningOptions still gets notConnected.
            if (request.Path.IsOfficePath())
            {
                this.SetTeamsStatus(request.CreatedEntity, request.Path, false);
            }

            return Task.CompletedTask;
        }

        ///<inheritdoc/> 
        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.Path.IsOfficePath() && this.IsPropertyRequested(request))
            {
                // The delta flag is passed on so that a delta item without provisioning options
                // keeps teamsStatus unset.
                this.SetTeamsStatus(request.GetResponse().Item, request.Path, request.QueryOptions.IsDelta);

                if (request.Attributes.Expanded.Any())
                {
                    foreach (var prop in request.Attributes.Expanded)
                    {
                        // Each expanded property is handled on its own. A single object or each
                        // object of a collection is typed by itself, and any other value is
                        // skipped.
                        var value = request.GetResponse().Item.Get(prop);
                        if (value == null)
                        {
                            continue;
                        }

                        if (value is GraphObject expandedObject)
                        {
                            // If the expanded object reports no type, SetTeamsStatus returns
                            // without changing it.
                            this.SetTeamsStatus(expandedObject, expandedObject.GetObjectType(), request.QueryOptions.IsDelta);
                        }
                        else if (value is IEnumerable<GraphObject> expandedCollection)
                        {
                            foreach (var expandItem in expandedCollection)
                            {
                                this.SetTeamsStatus(expandItem, expandItem.GetObjectType(), request.QueryOptions.IsDelta);
                            }
                        }
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override Task PostExecuteAsync(ActionRequest request)
        {
            // Only actions that return an entity collection on an Office path are handled.
            if (!request.IsEntityCollection)
            {
                return Task.CompletedTask;
            }

            if (!request.Path.IsOfficePath())
            {
                return Task.CompletedTask;
            }

            var items = request.GetResponse()?.Result as IEnumerable<GraphObject>;
            if (items != null)
            {
                foreach (var entity in items)
                {
                    // Items carry their type in objectType. Items without it are left as they are,
                    // since there is no path type to fall back on here.
                    string objectType = entity.Get<string>("objectType", null);
                    if (objectType != null)
                    {
                        this.SetTeamsStatus(entity, objectType, false);
                    }
                }
            }

            return Task.CompletedTask;
        }

        private void SetTeamsStatus(GraphObject entity, IRequestPath path, bool delta)
        {
            // The object's own type is used first and the request path's entity type is the
            // fallback; for example, an untyped item under a groups path counts as a group.
            this.SetTeamsStatus(entity, entity.GetObjectType() ?? path.EntityType.FullTypeName(), delta);
        }

        private void SetTeamsStatus(GraphObject entity, string objectType, bool delta)
        {
            // Only groups get a status; any other type, or a missing one, returns at once.
            if (objectType == null || objectType != "microsoft.graph.group")
            {
                return;
            }

            // Set the status only if the property has been set or if we are not processing a delta response. In case
            // of delta responses, not setting the property value, if it's missing, indicates no change to this
            // property value.
            if (entity.IsValueSet("resourceProvisioningOptions") || !delta)
            {
                // For example, options ["Unified", "Team"] give connected, while ["Unified"] or no
                // options at all give notConnected. The match is an exact, case-sensitive string
                // comparison.
                var status = entity.Get<IEnumerable<string>>("resourceProvisioningOptions", null) is IEnumerable<string> options && options.Any(item => item.Equals("Team"))
                    ? teamsStatus.connected
                    : teamsStatus.notConnected;

                entity.Set("teamsStatus", status, false);
            }
        }

        private bool IsPropertyRequested(ReadRequest request)
        {
            // True only when teamsStatus is selected or in the default set and the request targets
            // the group type itself.
            return request.Attributes.IsSelectedOrDefault("teamsStatus") && request.EntityType == this.groupType;
        }

        private void PrepareRequest(ReadRequest request)
        {
            // resourceProvisioningOptions is added only when it is not already selected or
            // default, so the post hooks can read it without adding it twice.
            if (request.EntityType == this.groupType && request.Path.IsOfficePath() && this.IsPropertyRequested(request) && !request.Attributes.IsSelectedOrDefault("resourceProvisioningOptions"))
            {
                request.Attributes.AddSelected("resourceProvisioningOptions");
            }
        }
    }
}

/*
 * Keeps group and team restores away from resourceProvisioningOptions and discovery settings
 * changes that Graph rejects. When a group is created, a resourceProvisioningOptions value
 * containing "Team" is ignored. When a group is updated, a change that would drop "Team" from a
 * live group that has it is removed and reported as skipped. When a team is updated with discovery
 * settings, the team's group is fetched, and if its visibility is Public the settings are removed
 * and reported as skipped. Type checks compare against the group and team entity types resolved
 * once from the schema.
 */
using log4net;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    public class TeamPropHandler : IRestoreHandler
    {
        private readonly ILog logger;
        private readonly IEdmEntityType teamType;
        private readonly IEdmEntityType groupType;
        private readonly IRequestService requestService;

        public TeamPropHandler( ISchema schema, IRequestService requestService, ILog logger )
        {
            this.logger = logger;
            this.requestService = requestService;
            // Both types are looked up by full name in the Graph namespace; the hooks compare
            // against them by reference.
            teamType = schema.GetEntityType( $"{Schema.Contracts.Constants.GraphNames.MsGraphNamespace}.team" );
            groupType = schema.GetEntityType( $"{Schema.Contracts.Constants.GraphNames.MsGraphNamespace}.group" );
        }

        public Task OnPreCreateAsync( CreationTarget target, EntityUpdate entityUpdate, RestoreContext context )
        {
            if( target.ObjectType == groupType )
            {
                // if change resourceProvisioningOptions = 'Team', it will make a team with default value.
                // this will return 400 BadRequest error if try to create a team.
                var resourceProvisioningOptions = entityUpdate.ChangedProps.Get<IEnumerable<string>>( Schema.Contracts.Constants.PropName.ResourceProvisioningOptions );
                // The match is an exact, case-sensitive comparison with "Team"; other values pass
                // through.
                if( resourceProvisioningOptions is not null &&
                    resourceProvisioningOptions.Any( item => item.Equals( "Team" ) ) )
                {
                    logger.Info( $"Ignoring {Schema.Contracts.Constants.PropName.ResourceProvisioningOptions} for group {target.LastState}" );
                    // Creation uses IgnoreValue and writes no skipped-property report, unlike the
                    // update path, which removes the value and reports it.
                    entityUpdate.IgnoreValue( Schema.Contracts.Constants.PropName.ResourceProvisioningOptions );
                }
            }

            return Task.CompletedTask;
        }

        public async Task OnPreUpdateAsync( UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context )
        {
            if( target.ObjectType == groupType &&
                entityUpdate.ChangedProps.IsValueSet( Schema.Contracts.Constants.PropName.ResourceProvisioningOptions ) )
            {
                // if change resourceProvisioningOptions = null and resourceProvisioningOptions = 'Team', it will remove the team.
                // this will return 400 BadRequestConcurrentUpdate error.
                var newValue = entityUpdate.ChangedProps.Get<IEnumerable<string>>( Schema.Contracts.Constants.PropName.ResourceProvisioningOptions );
                var oldValue = target.LiveObject.Get<IEnumerable<string>>( Schema.Contracts.Constants.PropName.ResourceProvisioningOptions );
                // Examples: live ["Team"] with new null or [] is removed; live ["Team"] with new
                // ["Team", "X"] is kept; a live value of null is always kept.
                if( oldValue is not null &&
                    oldValue.Any( item => item.Equals( "Team" ) ) &&
                    ( newValue is null || !newValue.Any( item => item.Equals( "Team" ) ) ) )
                {
                    logger.Info( $"Ignoring {Schema.Contracts.Constants.PropName.ResourceProvisioningOptions} for group {target.LiveObject}" );
                    // Only the provisioning options are dropped; the rest of the group update
                    // still goes ahead.
                    entityUpdate.RemoveValue( Schema.Contracts.Constants.PropName.ResourceProvisioningOptions );
                    var message = string.Format( Messages.Restore_ResourseProvisioningOptionsIgnored, Schema.Contracts.Constants.PropName.ResourceProvisioningOptions );
                    await context.ReportSkippedPropsAsync( new RestoreReportItem( target.LiveObject ),
                                                           new[] { Schema.Contracts.Constants.PropName.ResourceProvisioningOptions },
                                                           message,
                                                           Schema.Contracts.severity.informational );
                }
            }

            // The team branch runs only when discovery settings are changed to a non-null object.
            if( target.ObjectType == teamType &&
                entityUpdate.ChangedProps.Get<GraphObject>( Schema.Contracts.Constants.PropName.DiscoverySettings ) is not null )
            {
                // Method do not support the 'teams' (id) 'team' (property) relationship.
                // this will return 400 BadRequest error if do any operation with team.
                var originalPath = target.LiveObject.GetOriginalPath();
                // The owning group is read from the team's original path with a group segment
                // appended, since its visibility decides whether the settings can be applied.
                var groupData = await requestService.TryGetAsync( GraphPath.Build( originalPath, "group" ) );
                var visibility = groupData.Get<string>( Schema.Contracts.Constants.PropName.Visibility );
                // The comparison ignores case, so "public" also matches; any other visibility
                // keeps the discovery settings in the update.
                if( StringComparer.OrdinalIgnoreCase.Equals( visibility, "Public" ) )
                {
                    entityUpdate.RemoveValue( Schema.Contracts.Constants.PropName.DiscoverySettings );
                    // The skip is reported at informational severity, and the other changes for
                    // the team are still applied.
                    var message = string.Format( Messages.Restore_TeamDiscoverySettingsIgnored, Schema.Contracts.Constants.PropName.DiscoverySettings );
                    await context.ReportSkippedPropsAsync( new RestoreReportItem( target.LiveObject ),
                                                           new[] { Schema.Contracts.Constants.PropName.DiscoverySettings },
                                                           message,
                                                           Schema.Contracts.severity.informational );
                }
            }
        }
    }
}

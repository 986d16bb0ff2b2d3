/*
 * Keeps the on-premises distinguished name out of a synced entity's restore unless its parent
 * container can be found in the directory. Both the create and update hooks go through one shared
 * routine. That routine always strips the DN from the regular update first, then either leaves it
 * off, marks it as failed, reports it as skipped, or puts it back through the on-premises patch.
 * The parent lookup runs in the forest and partition taken from the on-premises object's original
 * path, and filters directory objects by the parent's distinguishedName.
 */
using log4net;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Restore handler for skipping changes for DN if the parent does not exist
    /// </summary>
    public class OnPremDNHandler : IRestoreHandler
    {

        private readonly ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        /// <summary>
        /// Used only to get the parent part of the DN being restored, which becomes the search
        /// value.
        /// </summary>
        private readonly IDistinguishedNameParser nameParser;

        public OnPremDNHandler( IQueryFactory queryFactory,
                               IRequestService requestService,
                               IDistinguishedNameParser nameParser,
                               ILog logger )
        {
            this.logger = logger;
            this.nameParser = nameParser;
            this.queryFactory = queryFactory;
            this.requestService = requestService;
        }

        public Task OnPreCreateAsync( CreationTarget target, EntityUpdate entityUpdate, RestoreContext context )
        {
            return ProcessPropsAsync( target, entityUpdate, context );
        }

        public Task OnPreUpdateAsync( UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context )
        {
            return ProcessPropsAsync( target, entityUpdate, context );
        }

        private async Task ProcessPropsAsync( RestoreTarget target,
                                      EntityUpdate entityUpdate,
                                      RestoreContext context )
        {
            // Entities that are not synced, and updates that do not change the DN, are left
            // untouched; both conditions must hold before anything is removed.
            if( !target.IsSynced || !entityUpdate.ChangedProps.IsValueSet( Schema.Contracts.Constants.PropName.OnPremisesDistinguishedName ) )
            {
                return;
            }

            var onPremDN = entityUpdate.GetValue<string>( Schema.Contracts.Constants.PropName.OnPremisesDistinguishedName );
            // The DN is removed before any check, so every early return below leaves it unapplied;
            // it can only come back through OnPremPatch at the end.
            entityUpdate.RemoveValue( Schema.Contracts.Constants.PropName.OnPremisesDistinguishedName );

            if( target.OnPremSource == null )
            {
                // With no on-premises source there is nowhere to write the DN, so it is recorded
                // as a failed synced property instead of being dropped silently.
                entityUpdate.FailedSyncedProps.Add( Schema.Contracts.Constants.PropName.OnPremisesDistinguishedName );
                return;
            }

            // A DN that was set but holds null has nothing to search for; it stays removed and
            // only a warning is logged.
            if( onPremDN == null )
            {
                logger.Warn( $"Unable to handle onprem DN cleanup. Entity: {target.OnPremSource}" );
                return;
            }

            // A null or empty parent means the parser could not split the DN, so no lookup is
            // possible.
            var parentDN = nameParser.GetParent( onPremDN );
            if( string.IsNullOrEmpty( parentDN ) )
            {
                logger.Warn( $"Unable to parse onprem DN: {onPremDN}" );
                return;
            }

            // The original path of the on-premises source supplies the forest and partition ids
            // used to scope the search.
            var path = target.OnPremSource.GetOriginalPath();
            if( string.IsNullOrEmpty( path ) )
            {
                logger.Warn( $"Unable to get onprem object path. Entity: {target.OnPremSource}" );
                return;
            }

            var searchPath = queryFactory.CreatePath( path );
            // Single quotes are doubled so a DN containing an apostrophe stays inside the quoted
            // filter literal, for example O'Neil becomes O''Neil.
            var filters = new[] { new FilterOption( $"distinguishedName eq '{parentDN.Replace( "'", "''" )}'" ) };
            // Any single directory object with the parent's DN is enough, so only the first match
            // is requested.
            var first = await requestService.SearchFirstAsync( GraphPath.BuildAdEntity( searchPath.GetForestId(),
                                                                                        searchPath.GetPartitionId(),
                                                                                        Schema.Contracts.Constants.GraphNames.MsAdDirectoryObjects ),
                                                               options: filters );
            if( first is null )
            {
                // The message is formatted with the property name and the missing parent DN, and
                // the skip is reported at informational severity rather than as an error.
                var message = string.Format( Messages.Restore_OnPremDNIgnored, Schema.Contracts.Constants.PropName.OnPremisesDistinguishedName, parentDN );
                await context.ReportSkippedPropsAsync( new RestoreReportItem( target.LastState ),
                                                       new[] { Schema.Contracts.Constants.PropName.OnPremisesDistinguishedName },
                                                       message,
                                                       Schema.Contracts.severity.informational );
            }
            else
            {
                logger.Info( $"Onprem parent {parentDN} was found" );
                // The original DN is written to the on-premises patch under distinguishedName, not
                // to the platform patch it was removed from.
                entityUpdate.OnPremPatch.Set( "distinguishedName", onPremDN, true );
            }
        }
    }
}

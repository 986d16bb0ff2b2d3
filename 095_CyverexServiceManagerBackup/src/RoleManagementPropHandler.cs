/*
 * Turns changes to a role definition's eligible and active assignment lists into role-management
 * schedule requests while an update is being restored. OnPreUpdateAsync handles only the unified
 * role definition type. For each assignment list present in the platform patch, it diffs the patch
 * against the live list by id. It then posts a remove, update or assign request per changed item,
 * in that order. Each per-item failure is logged and reported through RestoreRoleContext, and the
 * loop goes on. Once a list is handled, it is taken out of the patch and reported as succeeded.
 */
using log4net;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Office365;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Restore hook that does its work only in the pre-update step; the pre-create step is a no-op.
    /// </summary>
    internal sealed class RoleManagementPropHandler : IRestoreHandler
    {

        /// <summary>
        /// Resolved once from the schema in the constructor and compared by reference against each
        /// update target's type.
        /// </summary>
        private readonly IEdmEntityType _unifiedRoleDefinitionType;
        private readonly IRequestService _requestService;
        private readonly IGraphComparator _graphComparator;
        /// <summary>
        /// Maps the live role's original id to the role definition id written into every request
        /// built here.
        /// </summary>
        private readonly IRolePathTranslatorHandler _pathTranslator;
        private readonly ILog _logger;

        public RoleManagementPropHandler( IRequestService requestService,
                                            IGraphComparator graphComparator,
                                            IRolePathTranslatorHandler pathTranslator,
                                            ILog logger,
                                            ISchema schema )
        {
            _requestService = requestService;
            _graphComparator = graphComparator;
            _pathTranslator = pathTranslator;
            _logger = logger;
            _unifiedRoleDefinitionType = schema.GetEntityType( Schema.Contracts.Constants.TypeNames.MsGraphUnifiedRoleDefinition );
        }

        /// <summary>
        /// Nothing to prepare before an entity is created, so an already completed task is
        /// returned.
        /// </summary>
        public Task OnPreCreateAsync( CreationTarget target,
                                      EntityUpdate entityUpdate,
                                      RestoreContext context )
        {
            return Task.CompletedTask;
        }

        public async Task OnPreUpdateAsync( UpdateTarget target,
                                            EntityUpdate entityUpdate,
                                            RestoreContext context )
        {
            // Any other entity type passes through with its patch untouched.
            if( target.ObjectType != _unifiedRoleDefinitionType )
            {
                return;
            }

            var role = target.LiveObject;
            var tenantId = role.GetManagedSystemId();
            // RoleId stays null when the live role has no original id; CreateScheduleRequest then
            // keeps the roleDefinitionId copied from each assignment.
            var roleContext = new RestoreRoleContext
            {
                Role = role,
                RoleId = string.IsNullOrEmpty( role.GetOriginalId() ) ? null : _pathTranslator.GetOriginalRoleId( role.GetOriginalId() ),
                RestoreContext = context
            };

            // One report item per role, shared by both assignment lists.
            var reportItem = new RestoreReportItem( role );

            // Runs only when the patch carries the eligible list; those items go to the
            // eligibility schedule request set.
            if( entityUpdate.PlatformPatch.IsValueSet( "va_eligibleAssignmentsList" ) )
            {
                await UpdateAssignmentsAsync( roleContext,
                                              role.Get<GraphObject[]>( "va_eligibleAssignmentsList" ),
                                              entityUpdate.PlatformPatch.Get<GraphObject[]>( "va_eligibleAssignmentsList" ),
                                              GraphPath.Build( GraphPath.MsGraphTenants,
                                                               tenantId,
                                                               "roleManagement/directory/roleEligibilityScheduleRequests" ) );
                // The list has been applied as individual requests here, so it is removed from the
                // remaining patch.
                entityUpdate.PlatformPatch.Remove( "va_eligibleAssignmentsList" );
                await context.ReportSucceedPropsAsync( reportItem, new[] { "va_eligibleAssignmentsList" } );
            }

            // Same flow as the eligible list, but against the assignment schedule request set.
            if( entityUpdate.PlatformPatch.IsValueSet( "va_activeAssignmentsList" ) )
            {
                await UpdateAssignmentsAsync( roleContext,
                                              role.Get<GraphObject[]>( "va_activeAssignmentsList" ),
                                              entityUpdate.PlatformPatch.Get<GraphObject[]>( "va_activeAssignmentsList" ),
                                              GraphPath.Build( GraphPath.MsGraphTenants,
                                                               tenantId,
                                                               "roleManagement/directory/roleAssignmentScheduleRequests" ) );
                entityUpdate.PlatformPatch.Remove( "va_activeAssignmentsList" );
                await context.ReportSucceedPropsAsync( reportItem, new[] { "va_activeAssignmentsList" } );
            }
        }

        /// <summary>
        /// Diffs by id. A live item whose id is absent from the patch is removed, a matching but
        /// different item is updated, and a new id is created. Example: live {A, B}, patch {B', C}
        /// with B' differing from B gives remove A, update B', assign C. A null patch does nothing,
        /// while an empty patch removes every live item.
        /// </summary>
        private async Task UpdateAssignmentsAsync( RestoreRoleContext context,
                                                   GraphObject[] live,
                                                   GraphObject[] patch,
                                                   string requestEntitySet )
        {
            if( patch is null )
            {
                return;
            }

            // A null live list counts as empty. Live ids must be distinct, since ToDictionary
            // throws on a repeated key.
            var liveDict = live?.ToDictionary( x => x.GetId(), x => x ) ?? new Dictionary<string, GraphObject>();
            // Holds only the patch ids, used to pick the live items that have no counterpart in
            // the patch.
            var patchDict = new HashSet<string>( patch.Select( x => x.GetId() ) );

            var toCreate = new List<GraphObject>();
            var toUpdate = new List<GraphObject>();
            foreach( var patchItem in patch )
            {
                if( liveDict.TryGetValue( patchItem.GetId(), out var liveItem ) )
                {
                    // Items the comparator finds unchanged produce no request.
                    if( !AreEqual( patchItem, liveItem ) )
                    {
                        toUpdate.Add( patchItem );
                    }
                }
                else
                {
                    toCreate.Add( patchItem );
                }
            }

            // delete
            await DeleteAssignmentsAsync( context,
                                          liveDict.Values.Where( x => !patchDict.Contains( x.GetId() ) ),
                                          requestEntitySet );
            // update
            await UpdateAssignmentsAsync( context, toUpdate, requestEntitySet );
            // create
            await CreateAssignmentsAsync( context, toCreate, requestEntitySet );
        }

        /// <summary>
        /// True when the comparator reports no changes between the two objects.
        /// </summary>
        private bool AreEqual( GraphObject obj1, GraphObject obj2 )
        {
            return !_graphComparator.CompareObjects( obj1, obj2, false ).AnyChanges;
        }

        /// <summary>
        /// A removal is expressed as posting an AdminRemove schedule request, not as deleting an
        /// entity. A failure on one item is logged and reported, and the remaining items are still
        /// processed.
        /// </summary>
        private async Task DeleteAssignmentsAsync( RestoreRoleContext context,
                                                   IEnumerable<GraphObject> patches,
                                                   string entitySet )
        {
            foreach( var patch in patches )
            {
                _logger.Info( $"Delete assigned role for {patch}" );
                try
                {
                    // A removal carries no justification or ticket info.
                    GraphObject deleteRequest = CreateScheduleRequest( context, "AdminRemove", patch,
                                                                       new[]
                                                                       {
                                                                           Office365.RoleManagementPropNames.PrincipalId,
                                                                           Office365.RoleManagementPropNames.RoleDefinitionId,
                                                                           Office365.RoleManagementPropNames.DirectoryScopeId,
                                                                           Office365.RoleManagementPropNames.AppScopeId,
                                                                           Office365.RoleManagementPropNames.ScheduleInfo
                                                                       } );

                    await _requestService.CreateAsync( entitySet, deleteRequest );
                }
                catch( Exception ex )
                {
                    _logger.Info( $"Failed to delete assigned role for {patch}", ex );
                    await context.ReportError( Errors.Restore_DeleteRoleAssignment, patch, ex );
                }
            }
        }

        /// <summary>
        /// Each new item becomes an AdminAssign request carrying justification and ticket info,
        /// with per-item error reporting.
        /// </summary>
        private async Task CreateAssignmentsAsync( RestoreRoleContext context,
                                                   IEnumerable<GraphObject> patches,
                                                   string entitySet )
        {

            foreach( var patch in patches )
            {
                _logger.Info( $"Create assigned role for {patch}" );
                try
                {
                    GraphObject createRequest = CreateRoleRequest( context, "AdminAssign", patch );
                    await _requestService.CreateAsync( entitySet, createRequest );
                }
                catch( Exception ex )
                {
                    _logger.Info( $"Failed to create assigned role for {patch}", ex );
                    await context.ReportError( Errors.Restore_CreateRoleAssignment, patch, ex );
                }
            }
        }

        /// <summary>
        /// Overload taking the computed update list; each changed item becomes an AdminUpdate
        /// request.
        /// </summary>
        private async Task UpdateAssignmentsAsync( RestoreRoleContext context,
                                                   IEnumerable<GraphObject> patches,
                                                   string entitySet )
        {
            foreach( var patch in patches )
            {
                _logger.Info($"Update assigned role for {patch}");
                try
                {
                    GraphObject updateRequest = CreateRoleRequest( context, "AdminUpdate", patch );

                    await _requestService.CreateAsync( entitySet, updateRequest );
                }
                catch( Exception ex )
                {
                    _logger.Info( $"Failed to update assigned role for {patch}", ex );
                    await context.ReportError( Errors.Restore_UpdateRoleAssignment, patch, ex );
                }
            }
        }

        /// <summary>
        /// Adds a justification and ticket info on top of the schedule request used for assign and
        /// update actions.
        /// </summary>
        private GraphObject CreateRoleRequest( RestoreRoleContext context, string action, GraphObject original )
        {
            GraphObject req = CreateScheduleRequest( context, action, original,
                                                     new[]
                                                     {
                                                         Office365.RoleManagementPropNames.PrincipalId,
                                                         Office365.RoleManagementPropNames.RoleDefinitionId,
                                                         Office365.RoleManagementPropNames.DirectoryScopeId,
                                                         Office365.RoleManagementPropNames.AppScopeId,
                                                         Office365.RoleManagementPropNames.Justification,
                                                         Office365.RoleManagementPropNames.ScheduleInfo
                                                     } );

            // Falls back to the rollback justification text when the item had none or had null.
            if( !req.IsNotNullValue( Office365.RoleManagementPropNames.Justification ) )
            {
                req.Set( Office365.RoleManagementPropNames.Justification, Messages.PIMRollback_Justification );
            }

            GraphObject ticketInfo = new GraphObject();
            // Ticket number and system are read from the item's top-level properties and fall back
            // independently. Example: ticketNumber "T1" with no ticketSystem yields T1 plus the
            // default system text.
            ticketInfo.Set( Office365.RoleManagementPropNames.TicketNumber, original.Get<string>( Office365.RoleManagementPropNames.TicketNumber ) ?? Messages.PIMRollback_TicketNumber );
            ticketInfo.Set( Office365.RoleManagementPropNames.TicketSystem, original.Get<string>( Office365.RoleManagementPropNames.TicketSystem ) ?? Messages.PIMRollback_TicketSystem );

            req.Set( Office365.RoleManagementPropNames.TicketInfo, ticketInfo );

            return req;
        }

        /// <summary>
        /// Builds a schedule request with the given action from the listed properties of original,
        /// for the restored role and with its schedule in the form the API takes.
        /// </summary>
        private GraphObject CreateScheduleRequest( RestoreRoleContext context, string action, GraphObject original, string[] mergedProps )
        {
            GraphObject req = new GraphObject();
            req.Set( Office365.RoleManagementPropNames.Action, action );

            // Copies only the listed properties, so ids, scope and schedule come from the item
            // while everything else is left out.
            req.Merge( original, mergedProps, false );
            // The translated role id wins over the roleDefinitionId copied from the item.
            if( context.RoleId != null )
            {
                req.Set( Office365.RoleManagementPropNames.RoleDefinitionId, context.RoleId );
            }

            // If the item carries no schedule, one is built from its top-level start and end
            // times.
            if( !req.IsNotNullValue( Office365.RoleManagementPropNames.ScheduleInfo ) )
            {
                req.Set( Office365.RoleManagementPropNames.ScheduleInfo, CreateSchedule( original.Get<DateTimeOffset?>( Office365.RoleManagementPropNames.StartDateTime ),
                                                                     original.Get<DateTimeOffset?>( Office365.RoleManagementPropNames.EndDateTime ) ) );
            }

            // ScheduleInfo is non-null here, either merged or just built, so the duration pass
            // always has an object.
            AdjustDurationFormat( req.Get<GraphObject>( Office365.RoleManagementPropNames.ScheduleInfo ) );

            return req;
        }

        /// <summary>
        /// Builds a schedule whose expiration type follows the end time. Example: end set gives
        /// afterDateTime with that end, and a null end gives noExpiration with a null end.
        /// </summary>
        private static GraphObject CreateSchedule( DateTimeOffset? startDateTime,
                                                  DateTimeOffset? endDateTime )
        {
            GraphObject schedule = new GraphObject();
            GraphObject expiration = new GraphObject();
            expiration.Set( Office365.RoleManagementPropNames.EndDateTime, endDateTime );
            expiration.Set( Office365.RoleManagementPropNames.Type, (endDateTime is not null ? expirationPatternType.afterDateTime : expirationPatternType.noExpiration).ToString() );

            schedule.Set( Office365.RoleManagementPropNames.StartDateTime, startDateTime );
            schedule.Set( Office365.RoleManagementPropNames.Expiration, expiration );

            return schedule;
        }

        /// <summary>
        /// Rewrites every TimeSpan into an ISO 8601 duration string, such as eight hours becoming
        /// "PT8H", and recurses into nested objects only. The keys are copied first, so setting
        /// values does not change the collection being enumerated.
        /// </summary>
        private void AdjustDurationFormat( GraphObject obj )
        {
            foreach( var propName in obj.Properties.Keys.ToArray() )
            {
                var prop = obj.Get( propName );
                if( prop is TimeSpan timeSpan )
                {
                    obj.Set( propName, XmlConvert.ToString( timeSpan ) );
                }
                else if( prop is GraphObject nested )
                {
                    AdjustDurationFormat( nested );
                }
            }
        }
    }

    /// <summary>
    /// Per-role state handed to every request method by value: the live role, its translated id and
    /// the restore context used for reporting.
    /// </summary>
    struct RestoreRoleContext
    {
        public GraphObject Role;
        public string RoleId;
        public RestoreContext RestoreContext;

        /// <summary>
        /// The principal is named by its nested object's name, falling back to principalId, and the
        /// role by its name, falling back to RoleId. The error message is formatted with "Role: … |
        /// Principal: …" as argument 0 and the exception message as argument 1.
        /// </summary>
        public async Task ReportError ( string errorMessage, GraphObject patch, Exception e )
        {
            string principal = patch.Get<GraphObject>( Office365.RoleManagementPropNames.Principal )?.GetObjectName()
                               ?? patch.Get<string>( Office365.RoleManagementPropNames.PrincipalId );
            string roleName = Role?.GetObjectName() ?? RoleId;
            string param = $"Role: {roleName} | Principal: {principal}";
            await RestoreContext.ReportErrorAsync( new RestoreReportItem( Role ), string.Format( errorMessage, param, e.Message ), e );
        }
    }
}

/*
 * Restores a deleted application. It prefers to re-create the application from the template it
 * came from, and otherwise creates a plain application that carries only a display name.
 * CreateAsync looks for the template id on the stored application, or on a stored service
 * principal with the same appId. InstantiateApplicationAsync then holds locks on both the
 * application and service principal types. Under those locks it runs the template instantiate
 * action, waits for both new objects, binds the stored records to them and restores the stored
 * service principal onto the principal that the template produced. Any failure during
 * instantiation yields null, which sends CreateAsync to the plain creation path.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Creation handler for objects of type microsoft.graph.application; for any other type
    /// CreateAsync returns null.
    /// </summary>
    public class ApplicationCreationHandler : DefaultCreationHandler
    {
        /// <summary>
        /// Polls for newly instantiated objects until they can be read, bounded by
        /// PostCreateWaitTimeout from restoreSettings.
        /// </summary>
        private readonly IAwaiter awaiter;
        /// <summary>
        /// Prepares and runs the restore of the stored service principal onto the principal created
        /// by the template.
        /// </summary>
        private readonly IRestorer restorer;
        private readonly RestoreSettings restoreSettings;

        public ApplicationCreationHandler(
            ILiveEntityReader liveEntityReader,
            IEntityAdapter entityAdapter,
            IRequestService requestService,
            ILastStateWriter lastStateWriter,
            ILastStateReader lastStateReader,
            IRestorer restorer,
            IRestoreTracker restoreTracker,
            IAwaiter awaiter,
            IOptions<RestoreSettings>? settings,
            ILog logger)
            : base(
                liveEntityReader,
                entityAdapter,
                requestService,
                lastStateWriter,
                lastStateReader,
                restoreTracker,
                logger)
        {
            this.awaiter = awaiter;
            this.restorer = restorer;
            // When no options are supplied, a default RestoreSettings is used, so
            // PostCreateWaitTimeout is always read from a non-null object.
            this.restoreSettings = settings?.Value ?? new RestoreSettings();
        }

        public override async Task<ProtectedObject?> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            if (!target.LastState.IsObjectType("microsoft.graph.application"))
            {
                return null;
            }

            ProtectedObject? result = null;
            var appId = target.LastState.Get<string?>("appId");
            var templateId = target.LastState.Get<string?>("applicationTemplateId");
            // When the stored application has no template id, the template is taken from a stored
            // service principal with the same appId. The filter requires a non-null
            // applicationTemplateId, so principals without a template are never picked.
            if (templateId.IsEmpty() && !appId.IsEmpty())
            {
                var principal = await this.lastStateReader.FindFirstAsync("microsoft.graph.servicePrincipal", $"appId eq '{UriHelper.EscapeValue(appId ?? string.Empty)}' and applicationTemplateId ne null");
                templateId = principal?.Get<string?>("applicationTemplateId");
            }

            if (!templateId.IsEmpty())
            {
                // Null here means instantiation failed or the object could not be produced; the ??
                // below then falls back to a plain creation.
                result = await this.InstantiateApplicationAsync(templateId!, target, context);
            }

            return result ?? await this.CreateApplicationAsync(target, entityUpdate, context);
        }

        private async Task<ProtectedObject?> CreateApplicationAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            // A display name in the pending patch wins over the stored one. LockedCreateAsync from
            // the base class performs the creation with this one-property patch.
            var displayName = entityUpdate.PlatformPatch.Get<string?>("displayName") ?? target.LastState.Get<string?>("displayName");

            var publicPatch = new GraphObject();
            publicPatch.Set("displayName", displayName, false);
            return await this.LockedCreateAsync(target, publicPatch, context);
        }

        /// <summary>
        /// Pair of objects returned by a template instantiation; a null Application tells the
        /// caller that nothing usable was created.
        /// </summary>
        internal class InstantiatedApp
        {
            internal GraphObject? Application { get; set; }
            internal GraphObject? Principal { get; set; }
        }

        private async Task<ProtectedObject?> InstantiateApplicationAsync(string templateId, CreationTarget target, RestoreContext context)
        {
            var storedApp = target.LastState;
            var systemId = storedApp.GetManagedSystemId();
            // Captured before binding replaces storedApp, because the old appId is needed to find
            // the stored principal and to rewrite its names.
            var previousAppId = storedApp.Get<string?>("appId");
            GraphObject? createdPrincipal = null;
            RestoreRequest? principalRestoreRequest = null;

            // Both type locks are taken before the live check and held until the principal restore
            // has run. An object that already exists at the original path is therefore detected
            // inside the lock and returned instead of being instantiated again.
            using (await this.lastStateWriter.LockAsync(systemId, "microsoft.graph.application", context.ActionContext.CancellationToken))
            using (await this.lastStateWriter.LockAsync(systemId, "microsoft.graph.servicePrincipal", context.ActionContext.CancellationToken))
            {
                var createdApp = await this.liveEntityReader.TryGetAsync(storedApp.GetOriginalPath());
                if (createdApp is null)
                {
                    var instantiated = await this.TryInstantiateAppAsync(systemId, templateId, storedApp.Get<string?>("displayName"), context);
                    if (instantiated?.Application is null)
                    {
                        this.logger.Error("Unable to instantiate app. Falling back to a regular creation");
                        // Returning null rather than throwing lets CreateAsync fall through to
                        // CreateApplicationAsync.
                        return null;
                    }

                    createdApp = instantiated?.Application;
                    createdPrincipal = instantiated?.Principal;
                    // The bound record returned here, not the original stored state, goes into the
                    // ProtectedObject result.
                    storedApp = await this.BindAsync(storedApp, instantiated!.Application);
                    if (createdPrincipal != null)
                    {
                        await context.ReportCreatedAsync(new RestoreReportItem(this.entityAdapter.AdaptEntity(createdPrincipal)));
                        // When the restore was started from a service principal, that record is
                        // used; otherwise the newest stored snapshot with the old appId is used.
                        var storedPrincipal = await this.GetStoredPrincipalAsync(previousAppId, target, context);
                        if (storedPrincipal != null)
                        {
                            storedPrincipal = await this.BindAsync(storedPrincipal, instantiated.Principal);
                            // The stored principal still carries the old appId inside
                            // servicePrincipalNames. Those names are rewritten to the appId of the
                            // created principal before the restore is prepared from this record.
                            this.UpdateWithNewAppId(storedPrincipal, previousAppId, createdPrincipal.Get<string?>("appId"));
                            principalRestoreRequest = await this.restorer.PrepareRestoreAsync(storedPrincipal, context.GetRollbackTime(storedPrincipal), context);
                        }
                    }
                }
                else
                {
                    this.logger.Info($"Object {createdApp} is already created.");
                }

                // This runs only when the template produced a principal and a stored principal was
                // found. It happens after the application is bound and while both locks are still
                // held.
                if (principalRestoreRequest != null)
                {
                    await this.restorer.RestoreAsync(principalRestoreRequest, entityAdapter.AdaptEntity(createdPrincipal), context);
                }

                return new ProtectedObject(this.entityAdapter.AdaptEntity(createdApp), storedApp, ObjectAccessResult.Recreated);
            }
        }

        private void UpdateWithNewAppId(GraphObject graph, string? previousAppId, string? newAppId)
        {
            // Make sure that the service principal name uses the new AppID and is in sync with app ID.
            var servicePrincipalNames = graph.Get<string?[]?>("servicePrincipalNames");
            if (servicePrincipalNames != null && servicePrincipalNames.Any())
            {
                for (int name = 0; name < servicePrincipalNames.Length; name++)
                {
                    if (servicePrincipalNames[name]?.Contains(previousAppId, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        servicePrincipalNames[name] = servicePrincipalNames[name]?.Replace(previousAppId, newAppId);
                    }
                }
            }
        }
        /// <summary>
        /// Posts only displayName to the instantiate action under
        /// tenants/{tenantId}/applicationTemplates/{templateId}. The response holds application and
        /// servicePrincipal, and each id is read from objectId, or from id when objectId is absent.
        /// An empty application id or a null principal id returns null. Otherwise it waits for both
        /// objects within PostCreateWaitTimeout, adapts them and reports both as created. Any
        /// exception, including the BadRequestException for a non-object response and one thrown
        /// while waiting, is logged and turned into null.
        /// </summary>
        private async Task<InstantiatedApp?> TryInstantiateAppAsync(string tenantId, string templateId, string? displayName, RestoreContext context)
        {
            try
            {
                var postData = new Dictionary<string, object?>
                {
                    { "displayName", displayName }
                };

                this.logger.Info($"Instantiating app template {templateId} Name: {displayName}");

                var actionPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applicationTemplates", templateId, "microsoft.graph.instantiate");
                var instantiated = await requestService.ExecuteActionAsync(actionPath, postData) as GraphObject;
                if (instantiated == null)
                {
                    throw new BadRequestException();
                }

                // On most v1 portal, the object is in the "objectId" property and not in the "id" property
                var createdApp = instantiated.Get<GraphObject>("application");
                var createdPrincipal = instantiated.Get<GraphObject>("servicePrincipal");

                string? createdAppId = createdApp?.Get<string?>("objectId") ?? createdApp?.GetId();

                if (createdAppId.IsEmpty())
                {
                    return null;
                }

                string? createdPrincipalId = createdPrincipal?.Get<string?>("objectId") ?? createdPrincipal?.GetId();

                if (createdPrincipalId is null)
                {
                    return null;
                }

                var appPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications", createdAppId);
                var principalPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals", createdPrincipalId);

                // Both waits must succeed. The copies read back here, not the instantiate
                // response, are adapted and returned.
                var application = await this.awaiter.WaitForObjectThrowAsync(appPath, this.restoreSettings.PostCreateWaitTimeout, cancellationToken: context.ActionContext.CancellationToken);
                var principal = await awaiter.WaitForObjectThrowAsync(principalPath, this.restoreSettings.PostCreateWaitTimeout, cancellationToken: context.ActionContext.CancellationToken);

                application = entityAdapter.AdaptEntity(application);
                principal = entityAdapter.AdaptEntity(principal);

                await context.ReportCreatedAsync(new RestoreReportItem(application));
                await context.ReportCreatedAsync(new RestoreReportItem(principal));

                return new InstantiatedApp { Application = application, Principal = principal };
            }
            catch (Exception ex)
            {
                this.logger.Error($"Failed to instantiate app {templateId} Name: {displayName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Snapshots without snapshotDateTime are dropped and the rest are sorted newest first. For
        /// example, snapshots at 10:00 and 12:00 yield the 12:00 one. No match gives null, and then
        /// no principal restore takes place.
        /// </summary>
        private async Task<GraphObject?> GetStoredPrincipalAsync(string? appId, CreationTarget target, RestoreContext context)
        {
            if (context.PrimaryRecord?.GetNestedType().Is("microsoft.graph.servicePrincipal") == true)
            {
                return await this.lastStateReader.TryReadAsync("microsoft.graph.servicePrincipal", context.PrimaryRecord.lastStateId, null);
            }

            return (await this.lastStateReader.FindAsync("microsoft.graph.servicePrincipal", $"appId eq '{UriHelper.EscapeValue(appId ?? string.Empty)}'"))
                .Where(a => a.IsNotNullValue("snapshotDateTime"))
                .OrderByDescending(a => a.Get("snapshotDateTime", DateTimeOffset.MinValue))
                .FirstOrDefault();
        }
    }
}

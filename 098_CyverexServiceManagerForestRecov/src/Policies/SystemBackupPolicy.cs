/*
 * Acts as an internal policy for domain controller backup plans, hooking into requests before and
 * after create, modify, delete, search, get, stream and action. Pre hooks validate plan updates
 * (local backup path, passphrase complexity, pairing of encrypt and passphrase), refuse to unlink
 * local storages, check source host names, and carry out the custom actions through the request,
 * job, controller and storage services. Each handler that does an action's work calls SetHandlerId
 * to mark the request handled. Post hooks keep a per-plan system alert asking the user to export
 * the passphrase in step with the encrypt flag, tag returned items with disabled categories, and
 * rewrite action annotations. The only mutable field is triedDefaultStorage, which allows at most
 * one attempt per instance to create a default network storage.
 */
#nullable enable
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using MoreLinq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Path = System.IO.Path;
using Models = Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.ForestRecovery.Policies;

/// <summary>
/// Registered with the base class as an internal policy under the built-in SystemBackup id; every
/// override first tests the request's entity type or navigation property against schema objects
/// resolved once in the constructor, so requests for other types pass through untouched.
/// </summary>
public sealed class SystemBackupPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// Entity types are looked up once and then compared by reference (==) with request.EntityType,
    /// or through IsEqualOrDerivedFrom where derived types must also match.
    /// </summary>
    private readonly IEdmEntityType agentType;
    private readonly IEdmEntityType hostType;
    private readonly IEdmEntityType controllerSettingsType;
    private readonly IEdmEntityType jobSettingsType;
    private readonly IEdmEntityType jobType;
    private readonly IEdmEntityType controllersJobType;
    private readonly IEdmEntityType fileStorageType;

    /// <summary>
    /// These let the link hooks tell a change to a plan's storages apart from a change to a
    /// controller settings' source host.
    /// </summary>
    private readonly IEdmNavigationProperty storagesNavProperty;
    private readonly IEdmNavigationProperty sourceHostNavProperty;

    private readonly IRequestService requestService;
    private readonly IForestJobsService forestJobsService;
    private readonly IDomainControllerService controllerService;
    private readonly IBackupStorageService backupStorageService;
    private readonly IAnnotationHelper annotationHelper;
    private readonly IPortalUriFormatter uriFormatter;
    private readonly IAlertActionsBuilder alertActionsBuilder;
    private readonly ISystemAlertsService systemAlertsService;
    /// <summary>
    /// Signatures of file storage operations whose toolbar position is removed when a storage is
    /// viewed inside a plan.
    /// </summary>
    private readonly string[] removedStorageActions;
    /// <summary>
    /// Attached to local file storages read through a plan path, with the value Disabled under the
    /// name removeLink.
    /// </summary>
    private readonly objectCategory localStorageCategory;
    /// <summary>
    /// Attached to plans whose encrypt flag is false, marking the exportBackupPassword action as
    /// Disabled.
    /// </summary>
    private readonly objectCategory disableExportPasswordCategory;
    private readonly ILicenseCheck licenseCheck;
    private readonly IPasswordGenerator passwordGenerator;
    /// <summary>
    /// Set before the first attempt, so OverridePlanActionAnnotationsAsync tries to create a
    /// default storage at most once in this instance's life, whether that attempt succeeds, returns
    /// null or throws.
    /// </summary>
    private bool triedDefaultStorage;
    /// <summary>
    /// Lookaheads require 8 to 32 characters overall plus at least one uppercase letter, one
    /// lowercase letter and one digit; for example "Secret12" passes, "secret12" fails for lacking
    /// an uppercase letter, and a 33-character string fails the length check.
    /// </summary>
    private readonly Regex validatePasswordRegex = new Regex(@"^(?=.{8,32}$)(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9]).*");

    public SystemBackupPolicy(
        ILog logger,
        ISchema schema,
        IBackupStorageService backupStorageService,
        IDomainControllerService controllerService,
        IForestJobsService forestJobsService,
        IRequestService requestService,
        IAnnotationHelper annotationHelper,
        IAlertActionsBuilder alertActionsBuilder,
        IPortalUriFormatter uriFormatter,
        ISystemAlertsService systemAlertsService,
        IPasswordGenerator passwordGenerator,
        ILicenseCheck licenseCheck)
        : base(logger, PolicyType.Internal, BuiltinPolicyId.SystemBackup)
    {
        this.requestService = requestService;
        this.forestJobsService = forestJobsService;
        this.controllerService = controllerService;
        this.backupStorageService = backupStorageService;
        this.annotationHelper = annotationHelper;
        this.uriFormatter = uriFormatter;
        this.alertActionsBuilder = alertActionsBuilder;
        this.licenseCheck = licenseCheck;
        this.systemAlertsService = systemAlertsService;
        this.passwordGenerator = passwordGenerator;

        agentType = schema.GetEntityType(TypeNames.Agent);
        hostType = schema.GetEntityType(TypeNames.ManagedHost);
        jobType = schema.GetEntityType(TypeNames.Job);
        controllerSettingsType = schema.GetEntityType("cyverex.graph.backupDCSettings");
        jobSettingsType = schema.GetEntityType(TypeNames.JobSettings);
        controllersJobType = schema.GetEntityType("cyverex.graph.domainControllersBackupJob");
        fileStorageType = schema.GetEntityType(TypeNames.FileStorage);

        // The null-forgiving operator means both navigation properties are assumed to exist in the
        // schema.
        storagesNavProperty = schema.GetNavigationProperty(controllersJobType, nameof(domainControllersBackupJob.storages))!;
        sourceHostNavProperty = schema.GetNavigationProperty(controllerSettingsType, nameof(backupDCSettings.sourceHost))!;
        var actions = schema.GetOperations(fileStorageType);
        // Each name is matched against the file storage operations; a name with no matching
        // operation gives null and is filtered out, so the array holds only signatures the schema
        // defines.
        removedStorageActions = new string[]
        {
            "addAzureNetworkStorage",
            "addAwsS3NetworkStorage",
            "addNetworkStorage",
            "discoverBackups",
            "delete",
         }.Select(r =>
        {
            return actions.FirstOrDefault(a => a.Name == r)?.Signature;
        })
          .Where(a => a != null).ToArray()!;

        localStorageCategory = new objectCategory
        {
            name = "removeLink",
            value = "Disabled"
        };

        disableExportPasswordCategory = new objectCategory
        {
            name = "exportBackupPassword",
            value = "Disabled"
        };
    }

    /// <summary>
    /// Only full updates of a plan run the checks, and in this order: the local path check may
    /// rewrite localBackupPath on the item, the complexity check sees only a passphrase the caller
    /// sent, and only then may OnModifyEncrypt insert a generated passphrase, which is therefore
    /// never run through the regex.
    /// </summary>
    public override async Task PreModifyAsync(ModifyRequest request)
    {
        if (request.EntityType == controllersJobType && request is UpdateEntityRequest updateRequest)
        {
            await CheckBackupPlanUpdateAsync(updateRequest);
            CheckBackupPassword(updateRequest);
            OnModifyEncrypt(updateRequest);
        }
        else if (request is LinkRequest linkRequest)
        {
            // Link requests on any other navigation property get no checks here.
            if (linkRequest.Property == storagesNavProperty)
            {
                await CheckBackupStoragesUpdateAsync(linkRequest);
            }
            else if (linkRequest.Property == sourceHostNavProperty)
            {
                await CheckSourceHostAsync(linkRequest);
            }
        }
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (request.EntityType == controllersJobType)
        {
            // A plan created directly (not through createJob) gets its export alert raised or
            // dismissed from the encrypt value in the created item.
            await RaiseAlertToExportBackupPassword(request.Path.LastKeyByType(controllersJobType), request.Path.ToString(true), request.Item);
        }
    }

    public override async Task PostModifyAsync(ModifyRequest request)
    {
        if (request is LinkRequest linkRequest
            && linkRequest.Property == storagesNavProperty)
        {
            // Linking a storage to a plan may need the plan's local backup path refreshed when the
            // target is the default storage.
            await UpdateBackupJobLocalBackupPathAsync(linkRequest);
        }
        else if (request is UpdateEntityRequest updateRequest
            && updateRequest.EntityType == controllersJobType)
        {
            // Reads the incoming item, so the alert only changes when the update itself carries
            // encrypt; the category step reads the updated entity instead.
            await RaiseAlertToExportBackupPassword(request.Path.LastKeyByType(controllersJobType), request.Path.ToString(true), updateRequest.Item);
            OnPostModifyEncrypt(updateRequest);
        }
    }

    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        // The two checks are independent ifs, so a type matching both runs both; a deleted
        // controller settings entry under a plan triggers cleanup of that plan's local storage
        // links.
        if (request.EntityType.IsEqualOrDerivedFrom(controllerSettingsType))
        {
            var jobId = request.Path.LastKeyByType(controllersJobType);
            if (!string.IsNullOrEmpty(jobId))
            {
                await backupStorageService.CleanLocalStoragesLinksAsync(jobId);
            }
        }

        // Deleting a plan dismisses its export alert, keyed by the plan id.
        if (request.EntityType.IsEqualOrDerivedFrom(controllersJobType))
        {
            var jobId = request.Path.LastKeyByType(controllersJobType);
            if (!string.IsNullOrEmpty(jobId))
            {
                await DismissAlert(jobId);
            }
        }
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        // Adds encrypt to the selection whenever the request does not already return it by default
        // or by explicit selection.
        if (request.EntityType == controllersJobType && !request.Attributes.IsDefaultOrSelectedAnyOf(nameof(domainControllersBackupJob.encrypt)))
        {
            request.Attributes.AddSelected(nameof(domainControllersBackupJob.encrypt));
        }
        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        // Ensures encrypt is in the response so that PostGetAsync can decide whether to disable
        // the export action; without it SetCategoryDisableExportPassword would do nothing.
        if (request.EntityType == controllersJobType && !request.Attributes.IsDefaultOrSelectedAnyOf(nameof(domainControllersBackupJob.encrypt)))
        {
            request.Attributes.AddSelected(nameof(domainControllersBackupJob.encrypt));
        }
        return Task.CompletedTask;
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        // Only external requests are tagged; a file storage read under a path that contains a plan
        // key and is a local file storage gets the removeLink category.
        if (request.IsExternal
            && request.EntityType.IsEqualOrDerivedFrom(fileStorageType)
            && request.Path.LastKeyByType(controllersJobType) != null)
        {
            var storage = request.GetResponse().Item;
            if (storage != null && storage.IsObjectType(TypeNames.LocalFileStorage))
            {
                storage.SetCategory(localStorageCategory);
            }
        }

        if (request.IsExternal && request.EntityType == controllersJobType)
        {
            UpdateBackupJobCategory(request);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispatch on action name and bound type; start only validates and sets no handler id, while
    /// the others do the work here. Unmatched actions complete with no effect.
    /// </summary>
    public override Task PreExecuteAsync(ActionRequest request)
    {
        if (request.IsMatch("start", controllersJobType))
        {
            return CheckBackupJobStartAsync(request);
        }
        else if (request.IsMatch("createHostBackupJob", agentType, hostType))
        {
            return CreateHostBackupJobAsync(request);
        }
        else if (request.IsMatch("createJob", controllersJobType))
        {
            return CreateMasterBackupJobAsync(request);
        }
        else if (request.IsMatch("create", controllerSettingsType))
        {
            return CreateControllerSettingsAsync(request);
        }
        else if (request.IsMatch("run", controllerSettingsType))
        {
            return RunControllerBackupAsync(request);
        }
        else if (request.IsMatch("exportBackupPassword", controllersJobType))
        {
            return ExportBackupPasswordToFile(request);
        }
        else
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Missing plan key is rejected; otherwise the passphrase file becomes the action result and
    /// the plan's export alert is dismissed, since the user has now exported it.
    /// </summary>
    private async Task ExportBackupPasswordToFile(ActionRequest request)
    {
        var jobId = request.Path.LastKeyByType(controllersJobType);
        if (string.IsNullOrEmpty(jobId))
        {
            throw new BadRequestException();
        }

        var stream = await GetBackupPassPhraseAsStreamAsync(jobId);
        request.SetResult(stream);
        request.SetHandlerId(Id);
        await DismissAlert(jobId);
    }

    /// <summary>
    /// Same export as the exportBackupPassword action, served when an external caller reads the
    /// plan entity as a stream.
    /// </summary>
    public override async Task PreGetStreamAsync(GetEntityStreamRequest request)
    {
        if (request.IsExternal && request.EntityType == controllersJobType)
        {
            var jobId = request.Path.LastKeyByType(controllersJobType);
            var stream = await GetBackupPassPhraseAsStreamAsync(jobId);

            request.SetResult(stream);
            request.SetHandlerId(Id);
            await DismissAlert(jobId);
        }
    }

    /// <summary>
    /// Reads name, encrypt and passphrase with the internal execution flow. Content is the UTF-8
    /// passphrase only when encrypt is true and the passphrase is non-empty, otherwise zero bytes.
    /// </summary>
    private async Task<MediaStream> GetBackupPassPhraseAsStreamAsync(string jobId)
    {
        var backupJobPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob");
        var backupJob = await requestService.GetAsync<domainControllersBackupJob>(backupJobPath, new string[] { nameof(domainControllersBackupJob.name), nameof(domainControllersBackupJob.encrypt), nameof(domainControllersBackupJob.passphrase) }, null, ExecutionFlow.Internal);
        var data = backupJob is not null && backupJob.encrypt && !string.IsNullOrEmpty(backupJob.passphrase) ? Encoding.UTF8.GetBytes(backupJob.passphrase) : Array.Empty<byte>();
        var fileName = backupJob?.GetName();
        // Each invalid file name character is replaced in turn by an underscore; for example a
        // plan named "Site/Weekly" yields "Site_Weekly". A null name stays null.
        Path.GetInvalidFileNameChars().ForEach(c => fileName = fileName?.Replace(c, '_'));
        // An encrypted plan gets its name plus ".txt" even if the passphrase is empty; any other
        // case, including a missing plan, is named "empty".
        var filename = backupJob?.encrypt == true ? (fileName + ".txt") : "empty";

        return new MediaStream
        {
            Content = new MemoryStream(data),
            Info = new MediaInfo
            {
                ContentType = "text/plain",
                Name = filename
            }
        };
    }

    public override async Task PostExecuteAsync(ActionRequest request)
    {
        // Only responses of effectiveActionAnnotations that hold an effectiveAnnotation sequence
        // are rewritten, for storages or for plans.
        if (request.IsMatch("effectiveActionAnnotations"))
        {
            if (request.GetResponse().Result is IEnumerable<effectiveAnnotation> annotations)
            {
                if (request.EntityType.IsEqualOrDerivedFrom(fileStorageType))
                {
                    OverrideStorageActionAnnotations(request.Path, annotations);
                }
                else if (request.EntityType.IsEqualOrDerivedFrom(controllersJobType))
                {
                    await OverridePlanActionAnnotationsAsync(annotations, request.Context);
                }
            }
        }
    }

    /// <summary>
    /// When the path contains a plan key, the storage is being viewed inside a plan, so each listed
    /// action loses its toolbar position and drops off the toolbar.
    /// </summary>
    private void OverrideStorageActionAnnotations(IRequestPath path, IEnumerable<effectiveAnnotation> annotations)
    {
        // if storages in plan
        if (!string.IsNullOrEmpty(path.LastKeyByType(controllersJobType)))
        {
            foreach (var action in removedStorageActions)
            {
                annotations.GetTargetAnnotation(action)?.Remove(ShortTerms.ActionToolbarPosition);
            }
        }
    }

    /// <summary>
    /// Fills in the createJob dialog: counts eligible domains (enabled, distinguished name starting
    /// with DC=, with a domain SID) and enabled non-temporary network storages, warns through
    /// confirmation text when either is missing, and prefills the domain and storage parameters.
    /// </summary>
    private async Task OverridePlanActionAnnotationsAsync(IEnumerable<effectiveAnnotation> annotations, RequestContext requestContext)
    {
        var actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.createJob");
        if (actionAnnotation == null)
        {
            return;
        }

        var domainFilter = new FilterOption($"{nameof(managedPartition.disabled)} eq false and startswith({nameof(managedPartition.distinguishedName)}, 'DC=') and {nameof(managedPartition.domainSid)} ne null");
        var domains = await requestService.SearchAllAsync<managedPartition>(GraphPath.Domains, new[] { nameof(managedPartition.id), nameof(managedPartition.objectName) }, new[] { domainFilter });
        var storageFilter = new FilterOption($"{nameof(managedStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq false and {nameof(managedStorage.disabled)} eq false");
        var storages = await requestService.SearchAllAsync<fileStorage>(GraphPath.Storages, options: new[] { storageFilter });
        // With no storage found, one default network storage creation is tried; a failure is only
        // logged, so the annotations are still returned.
        if (!storages.Any() && !triedDefaultStorage)
        {
            try
            {
                triedDefaultStorage = true;
                var storage = await backupStorageService.CreateDefaultNetworkStorageAsync();
                if (storage != null)
                {
                    storages.Add(storage);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to create default network storage", e);
            }
        }

        // Exactly one message branch applies: neither, only domains missing, or only storages
        // missing; each appends links that lead to the missing list.
        if (!domains.Any() && !storages.Any())
        {
            var noItemsMessage = Messages.Forest_BackupPlanNoDomainsNoStorages;
            var storagesLink = Messages.Forest_BackupPlanGoToStorages + uriFormatter.BuildTypedReference(GraphPath.Storages, TypeNames.FileStorage, Messages.Forest_BackupPlanStorages, requestContext);
            var domainsLink = Messages.Forest_BackupPlanGoToDomains + uriFormatter.BuildTypedReference(GraphPath.Domains, TypeNames.ManagedPartition, Messages.Forest_BackupPlanDomains, requestContext);
            actionAnnotation.Set(ShortTerms.ConfirmationText, $"{noItemsMessage}<br>{domainsLink}<br>{storagesLink}");
        }
        else if (!domains.Any())
        {
            var noItemsMessage = Messages.Forest_BackupPlanNoDomains;
            var goToMessage = Messages.Forest_BackupPlanGoToDomains + uriFormatter.BuildTypedReference(GraphPath.Domains, TypeNames.ManagedPartition, Messages.Forest_BackupPlanDomains, requestContext);
            actionAnnotation.Set(ShortTerms.ConfirmationText, $"{noItemsMessage}<br>{goToMessage}");
        }
        else if (!storages.Any())
        {
            var noItemsMessage = Messages.Forest_BackupPlanNoStorages;
            var goToMessage = Messages.Forest_BackupPlanGoToStorages + uriFormatter.BuildTypedReference(GraphPath.Storages, TypeNames.FileStorage, Messages.Forest_BackupPlanStorages, requestContext);
            actionAnnotation.Set(ShortTerms.ConfirmationText, $"{noItemsMessage}<br>{goToMessage}");
        }

        // Prefills storages with the storage of largest freeSpace and domains with all objectNames
        // joined by ";", for example "corp;lab"; with none found, any previous default is removed.
        var parameters = actionAnnotation?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
        if (parameters != null && parameters.Any())
        {
            var storagesProperty = parameters.FirstOrDefault(a => a.GetName().Equals("storages", StringComparison.OrdinalIgnoreCase));
            if (storages.Any())
            {
                var storage = storages.OrderByDescending(a => a.freeSpace).FirstOrDefault();
                storagesProperty?.Set(ShortTerms.DefaultValue, storage?.objectName);
            }
            else
            {
                storagesProperty?.Remove(ShortTerms.DefaultValue);
            }

            var domainProperty = parameters.FirstOrDefault(a => a.GetName().Equals("domains", StringComparison.OrdinalIgnoreCase));
            if (domains.Any())
            {
                var value = string.Join(";", domains.Select(a => a.objectName));
                domainProperty?.Set(ShortTerms.DefaultValue, value);
            }
            else
            {
                domainProperty?.Remove(ShortTerms.DefaultValue);
            }
        }
    }

    private async Task RunControllerBackupAsync(ActionRequest request)
    {
        // Dropping the action segment from the path gives the controller settings entry, whose
        // jobId names the parent plan.
        var item = await requestService.GetAsync<backupDCSettings>(request.Path.RemoveLastSegment().ToString(true));
        var parameters = new ruleParameters();
        // The plan's customRun is called with parameters limited to this one controller as a soft
        // link, passed under the key "parameters".
        parameters.Set(nameof(domainControllersBackupJob.controllers), new softLink[] { item.ToSoftLink() });
        var requestParameters = new Dictionary<string, object>
        {
            { nameof(parameters), parameters }
        };
        await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Jobs, item.jobId, "cyverex.graph.customRun"), requestParameters);
        request.SetHandlerId(Id);
    }

    /// <summary>
    /// Start is allowed when the plan has linked storages or a non-empty local backup path;
    /// otherwise the BadRequestException stops the start before it is carried out.
    /// </summary>
    private async Task CheckBackupJobStartAsync(ActionRequest request)
    {
        // if no storages and no Local backup path cannot start
        var jobId = request.Path.LastKeyByType(controllersJobType);
        if (string.IsNullOrEmpty(jobId))
        {
            throw new BadRequestException();
        }

        var jobPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob");
        var job = await requestService.GetAsync<domainControllersBackupJob>(jobPath, new[] { nameof(domainControllersBackupJob.actions), nameof(domainControllersBackupJob.storages) });
        if (job.storages?.Any() == true)
        {
            return;
        }

        if (!string.IsNullOrEmpty(job?.localBackupPath))
        {
            return;
        }

        throw new BadRequestException(Errors.Forest_BackupPlanNoStorages);
    }

    /// <summary>
    /// Needs at least one controller link and a job key in the path. Links pass through Distinct,
    /// are fetched concurrently with Task.WhenAll, lookups that return null are skipped, and
    /// settings are then created one controller at a time.
    /// </summary>
    private async Task CreateControllerSettingsAsync(ActionRequest request)
    {
        var controllers = request.GetCollectionParameter<softLink>(nameof(domainControllersBackupJob.controllers));
        if (controllers == null || !controllers.Any())
        {
            throw new BadRequestException(Errors.Forest_BackupControllerMissing);
        }

        var jobId = request.Path.LastKeyByType(jobType);
        if (string.IsNullOrEmpty(jobId))
        {
            throw new BadRequestException();
        }

        var domainControllers = await Task.WhenAll(controllers.Distinct().Select(a => requestService.TryGetAsync<domainController>(a.objectPath)));
        foreach (var dc in domainControllers.Where(a => a != null))
        {
            await controllerService.CreateBackupSettingsAsync(dc, jobId);
        }

        request.SetHandlerId(Id);
    }

    /// <summary>
    /// Builds a plan from named domains and storages. Names are OR-joined into one filter with
    /// escaped values and results are deduplicated by id; an empty resolution of either list ends
    /// in NotFoundException.
    /// </summary>
    private async Task CreateMasterBackupJobAsync(ActionRequest request)
    {
        IEnumerable<managedPartition> partitions = Array.Empty<managedPartition>();
        var names = request.GetCollectionParameter<string>("domains");
        if (names != null && names.Any())
        {
            var nameFilter = string.Join(" or ", names.Select(a => $"{nameof(managedPartition.name)} eq '{UriHelper.EscapeValue(a)}'"));
            partitions = await requestService.SearchAllAsync<managedPartition>(GraphPath.Domains, null, new[] { new FilterOption(nameFilter) });
            partitions = partitions.DistinctBy(a => a.id).ToArray();
        }

        if (partitions == null || !partitions.Any())
        {
            throw new NotFoundException(Errors.Forest_BackupPlanSelectDomains);
        }

        IEnumerable<networkStorage> storages = Array.Empty<networkStorage>();
        names = request.GetCollectionParameter<string>("storages");
        if (names != null && names.Any())
        {
            var nameFilter = string.Join(" or ", names.Select(a => $"{nameof(managedStorage.name)} eq '{UriHelper.EscapeValue(a)}'"));
            storages = await requestService.SearchAllAsync<networkStorage>(GraphPath.Storages, null, new[] { new FilterOption(nameFilter) });
            storages = storages.DistinctBy(a => a.id).ToArray();
        }

        if (!storages.Any())
        {
            throw new NotFoundException(Errors.Forest_BackupPlanSelectStorages);
        }

        var dcs = new List<domainController>();
        // Per domain, the PDC emulator is picked plus one DNS controller other than it, else any
        // other controller; for example with PDC A, non-DNS B and DNS C, A and C are chosen.
        // Without a PDC all controllers are added. A failure listing any one domain aborts the
        // whole action.
        foreach (var domain in partitions)
        {
            try
            {
                var controllers = await requestService.SearchAllAsync<domainController>(GraphPath.Build(domain.GetObjectPath(), nameof(managedPartition.controllers)));
                var pdc = controllers.FirstOrDefault(c => c.fsmoRole.HasFlag(fsmoRole.pDCEmulator));
                if (pdc != null)
                {
                    dcs.Add(pdc);
                    var dns = controllers.FirstOrDefault(c => c.isDns && c.GetId() != pdc.GetId());
                    if (dns != null)
                    {
                        dcs.Add(dns);
                        // Skips the secondary fallback once a DNS partner was found.
                        continue;
                    }

                    var secondary = controllers.FirstOrDefault(c => c.GetId() != pdc.GetId());
                    if (secondary != null)
                    {
                        dcs.Add(secondary);
                    }
                }
                else
                {
                    logger.Warn("Failed to get PDC Emulator role domain controller");
                    dcs.AddRange(controllers);
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to get domain {domain.objectName} controllers", e);
                throw new NotFoundException(string.Format(Errors.Forest_BackupPlanNoControllers, domain.name, e.Message), e);
            }
        }

        if (!dcs.Any())
        {
            throw new NotFoundException(Errors.Forest_BackupPlanNoDomains);
        }

        // The plan gets a default name only for a single domain, for example domain "corp"
        // formatted into the default plan message; with several domains, or an empty name, null is
        // passed.
        var name = partitions.Count() == 1 ? partitions.First().name : null;
        var planName = string.IsNullOrEmpty(name) ? null : string.Format(Messages.Forest_DefaultDomainBackupJob, name);
        var job = await forestJobsService.CreateMasterBackupJobAsync(planName, storages);

        // Controllers reached through several domains are added once by id; a failure for one
        // controller is logged and the rest still get settings, so the plan is returned even if
        // partly assigned.
        foreach (var dc in dcs.DistinctBy(a => a.id))
        {
            try
            {
                await controllerService.CreateBackupSettingsAsync(dc, job.id);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to assigned controllers to the job " + job.GetName(), e);
            }
        }

        await RaiseAlertToExportBackupPassword(job.id, job.objectPath, job);
        request.SetResult(job);
        request.SetHandlerId(Id);
    }

    /// <summary>
    /// Bound to an agent or a host; removing the action segment gives that entity, and for an agent
    /// its host navigation is followed. With run true the new job is started right away.
    /// </summary>
    private async Task CreateHostBackupJobAsync(ActionRequest request)
    {
        var run = request.GetParameter<bool>("run");
        managedHost? host = null;
        if (request.EntityType == agentType)
        {
            var agentPath = request.Path.RemoveLastSegment().ToString(true);
            host = await requestService.GetAsync<managedHost>(GraphPath.Build(agentPath, nameof(agent.host)));
        }
        else
        {
            var hostPath = request.Path.RemoveLastSegment().ToString(true);
            host = await requestService.TryGetAsync<managedHost>(hostPath);
        }

        var job = await forestJobsService.CreateHostBackupJobAsync(host);
        if (run)
        {
            logger.Info($"Starting the DC backup job {job.GetName()} Id: {job.GetId()}");
            await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Jobs, job.GetId(), "cyverex.graph.run"));
        }

        request.SetResult(job);
        request.SetHandlerId(Id);
    }

    /// <summary>
    /// Reconciles linked local storages with localBackupPath from the incoming item. An update
    /// without that value reads null and takes the unlink-all branch.
    /// </summary>
    private async Task CheckBackupPlanUpdateAsync(UpdateEntityRequest request)
    {
        var job = request.Item;
        var localPath = job.Get<string>(nameof(domainControllersBackupJob.localBackupPath), null);

        var storagesPath = GraphPath.Build(GraphPath.Jobs, request.Path.LastKey, "cyverex.graph.domainControllersBackupJob", nameof(domainControllersBackupJob.storages));
        // Only local file storages linked to this plan are listed, so remote storages are never
        // unlinked here.
        var localStorages = await requestService.SearchAllAsync<localFileStorage>(storagesPath, options: new[] { new FilterOption($"{nameof(fileStorage.objectType)} eq '{TypeNames.LocalFileStorage}'") });
        if (string.IsNullOrEmpty(localPath))
        {
            // unlink all local storages, switching to remote storages
            foreach (var localStorage in localStorages)
            {
                try
                {
                    await requestService.UnlinkAsync(storagesPath, localStorage.objectPath);
                }
                catch (Exception e)
                {
                    logger.Warn($"Failed to unlink local storage {localStorage.name} from plan " + request.Path.LastKey, e);
                }
            }
        }
        else
        {
            // validate path
            localPath = await backupStorageService.ValidateLocalPathAsync(localPath);
            job.Set(nameof(domainControllersBackupJob.localBackupPath), localPath);

            // unlink storages that does not match the path
            foreach (var localStorage in localStorages)
            {
                try
                {
                    // A local storage stays linked only when its location equals the new path
                    // ignoring case; unlink failures are logged per storage and the update goes
                    // on.
                    if (!localPath.Equals(localStorage.location, StringComparison.OrdinalIgnoreCase))
                    {
                        await requestService.UnlinkAsync(storagesPath, localStorage.objectPath);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn($"Failed to unlink local storage {localStorage.name} from plan " + request.Path.LastKey, e);
                }
            }
        }
    }

    private void CheckBackupPassword(UpdateEntityRequest request)
    {
        var item = request.Item;
        // Only a non-null passphrase sent in this update is checked; sending null passes.
        if (item.IsValueSet(nameof(domainControllersBackupJob.passphrase)))
        {
            var passphrase = item.Get<string?>(nameof(domainControllersBackupJob.passphrase), null);
            if (passphrase is not null)
            {
                if (!ValidatePasswordComplexity(passphrase))
                {
                    throw new BadRequestException(Errors.Forest_BackupPasswordComplexity);
                }
            }
        }
    }

    /// <summary>
    /// Acts only when encrypt is part of the update: turning it on without a passphrase inserts a
    /// generated one, turning it off sets the passphrase to null.
    /// </summary>
    private void OnModifyEncrypt(UpdateEntityRequest request)
    {
        var item = request.Item;
        if (item.IsValueSet(nameof(domainControllersBackupJob.encrypt)))
        {
            if (item.Get<bool>(nameof(domainControllersBackupJob.encrypt)))
            {
                if (!item.IsValueSet(nameof(domainControllersBackupJob.passphrase)))
                {
                    item.Set(nameof(domainControllersBackupJob.passphrase), passwordGenerator.GenerateDefault());
                }
            }
            else
            {
                item.Set(nameof(domainControllersBackupJob.passphrase), null, true);
            }
        }
    }

    private void OnPostModifyEncrypt(UpdateEntityRequest request)
    {
        var item = request.UpdatedEntity;
        // Uses the entity after the update, so the category reflects the stored encrypt value.
        SetCategoryDisableExportPassword(item);
    }

    private void UpdateBackupJobCategory(GetObjectRequest request)
    {
        var jobItem = request.GetResponse().Item;
        SetCategoryDisableExportPassword(jobItem);
    }

    private void SetCategoryDisableExportPassword(GraphObject jobItem)
    {
        // Tags only when encrypt is present and false; a missing value leaves the item untagged,
        // which is why the pre hooks select it.
        if (jobItem.IsValueSet(nameof(domainControllersBackupJob.encrypt)) && !jobItem.Get<bool>(nameof(domainControllersBackupJob.encrypt)))
        {
            jobItem.SetCategory(disableExportPasswordCategory);
        }
    }

    private async Task CheckBackupStoragesUpdateAsync(LinkRequest request)
    {
        // Removing a local file storage link is refused; the message names the storage and the
        // display name of the local backup path setting, through which local storages are managed
        // instead.
        if (request is DeleteLinkRequest deleteLinkRequest && deleteLinkRequest.LinkPath != null)
        {
            var link = await requestService.TryGetAsync<fileStorage>(deleteLinkRequest.LinkPath.ToString(true), new[] { nameof(fileStorage.objectName), nameof(fileStorage.objectType) });
            if (link != null && link.IsObjectType(TypeNames.LocalFileStorage))
            {
                throw new BadRequestException(string.Format(Errors.Forest_CannotUnlinkLocalStorage, link.objectName, annotationHelper.GetDisplayName("cyverex.graph.controllersBackupActionConfig", nameof(domainControllersBackupJob.localBackupPath))));
            }
        }
    }

    private async Task UpdateBackupJobLocalBackupPathAsync(LinkRequest request)
    {
        if (request is ModifyLinkRequest modifyLinkRequest && modifyLinkRequest.LinkPath != null)
        {
            // After a storage is linked, a default storage (see IsDefaultLocalStorage) makes the
            // plan identified by LeftId refresh its default local backup path; a storage not found
            // reads as not default.
            if (IsDefaultLocalStorage(await requestService.TryGetAsync<fileStorage>(modifyLinkRequest.LinkPath.ToString(true))))
            {
                await forestJobsService.UpdateDefaultLocalBackupPathAsync(modifyLinkRequest.LeftId);
            }
        }
    }

    private async Task CheckSourceHostAsync(LinkRequest request)
    {
        if (request is ModifyLinkRequest linkUpdate && linkUpdate.LinkPath != null)
        {
            var host = await requestService.TryGetAsync<managedHost>(linkUpdate.LinkPath.ToString(true));
            // No check when the host is missing or is named by an IP address.
            if (host == null || IPAddress.TryParse(host.name, out _))
            {
                return;
            }

            var settings = await requestService.TryGetAsync<backupDCSettings>(linkUpdate.Path.RemoveLastSegment().ToString(true));
            if (settings == null)
            {
                return;
            }

            // The host name must equal the settings name or its first dot-separated label, with
            // case-sensitive comparison; for example host "dc1.corp" accepts settings named
            // "dc1.corp" or "dc1".
            if (!settings.name.Equals(host.name) && !settings.name.Equals(host.name.Split(".").FirstOrDefault()))
            {
                throw new BadRequestException(string.Format(Errors.Forest_InvalidSourceHost, host.name));
            }
        }
    }

    private async Task RaiseAlertToExportBackupPassword(string jobId, string path, GraphObject item)
    {
        // Does nothing when the item does not carry encrypt; true raises the alert, false
        // dismisses it.
        if (item.IsValueSet(nameof(domainControllersBackupJob.encrypt)))
        {
            if (item.Get<bool>(nameof(domainControllersBackupJob.encrypt)))
            {
                await RaiseAlert(jobId, path);
            }
            else
            {
                await DismissAlert(jobId);
            }
        }
    }

    private async Task RaiseAlert(string jobId, string path)
    {
        // The alert is keyed by plan id and created only if no active alert with that key exists,
        // so repeated saves of an encrypted plan do not stack alerts; its button links to the
        // plan's exportBackupPassword media reference.
        var alertMeta = "ExportBackupPassword-" + jobId;
        var currentAlert = await systemAlertsService.GetLastActiveAsync(alertMeta);
        if (currentAlert == null)
        {
            var exportActions = alertActionsBuilder.BuildMediaReference(GraphPath.Build(path, "exportBackupPassword"), Messages.Forest_AlertExportBackupPasswordButton);
            await systemAlertsService.CreateOrUpdateAsync(Messages.Forest_AlertExportBackupPasswordSubject, exportActions, severity.low, true, alertMeta, Messages.Forest_AlertExportBackupPasswordDescription, false);
        }
    }

    private async Task DismissAlert(string jobId)
    {
        // Uses the same key as RaiseAlert, so it clears that plan's export alert.
        var alertMeta = "ExportBackupPassword-" + jobId;
        await systemAlertsService.DismissByMetaAsync(alertMeta);
    }

    private bool ValidatePasswordComplexity(string passphrase)
    {
        var match = validatePasswordRegex.Match(passphrase);

        return match.Success;
    }

    internal static bool IsDefaultLocalStorage(fileStorage? storage)
    {
        // The default storage is recognised as a network storage object whose cloudStorage and
        // useWebApi flags are both true; missing flags read as false and null gives false.
        return storage is not null
            && storage.IsObjectType("cyverex.graph.networkStorage")
            && storage.Get<bool>("cloudStorage", false)
            && storage.Get<bool>("useWebApi", false);
    }
}

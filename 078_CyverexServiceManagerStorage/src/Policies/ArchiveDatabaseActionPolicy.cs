/*
 * Routes actions on archive databases to handlers before the actions run by default.
 * PreExecuteAsync tests the action name against the archiveDatabase entity type and calls one
 * private method, returning a completed task for any other action. Attach, detach and delete act
 * on the request path with its action segment stripped, and the request service performs the
 * change. Upgrade and make-default check the archive's type and schema version against the
 * database metadata, then pass the work to the archive service. Add rejects a duplicate server and
 * name pair, initializes the database, stores the record and registers its storage settings.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Resources;
using EnsureThat;
using Cyverex.ServiceManager.Storage.Extensions;

namespace Cyverex.ServiceManager.Storage.Policies;

public sealed class ArchiveDatabaseActionPolicy(ILog logger, ISchema schema, IRequestService requestService, IDatabaseMetadata databaseMetadata, IArchiveDatabaseService archiveService, IDatabaseConnectionService connectionService)
    : Policy.Contracts.Policy(logger, PolicyType.Action, BuiltinPolicyId.ArchiveDatabaseActionPolicy)
{
    /// <summary>
    /// Resolved once at construction, and every IsMatch check in PreExecuteAsync compares against
    /// this one type.
    /// </summary>
    private readonly IEdmEntityType _archiveDatabaseType = schema.GetEntityType("cyverex.graph.archiveDatabase");
    private readonly IRequestService _requestService = requestService;
    private readonly IArchiveDatabaseService _archiveService = archiveService;
    private readonly IDatabaseMetadata _databaseMetadata = databaseMetadata;
    private readonly IDatabaseConnectionService _connectionService = connectionService;

    public override Task PreExecuteAsync(ActionRequest request)
    {
        // The checks run in order and the first match returns, so at most one handler runs for a
        // request.
        if (request.IsMatch("attachArchive", _archiveDatabaseType))
        {
            return UpdateAttachedStatusAsync(request, true);
        }
        if (request.IsMatch("detachArchive", _archiveDatabaseType))
        {
            return UpdateAttachedStatusAsync(request, false);
        }
        if (request.IsMatch("upgradeArchive", _archiveDatabaseType))
        {
            return UpgradeArchiveAsync(request);
        }
        if (request.IsMatch("makeDefault", _archiveDatabaseType))
        {
            return MakeDefaultArchiveAsync(request);
        }
        if (request.IsMatch("addArchive", _archiveDatabaseType))
        {
            return AddNewArchiveAsync(request);
        }
        if (request.IsMatch("delete", _archiveDatabaseType))
        {
            return DeleteArchiveAsync(request);
        }

        return Task.CompletedTask;
    }

    private async Task UpdateAttachedStatusAsync(ActionRequest request, bool attached)
    {
        // Dropping the last segment removes the action name, so the update targets the archive
        // entity that the action was invoked on.
        var path = request.Path.RemoveLastSegment().ToString(true);
        // The object carries only the attached flag, so the update touches that one property and
        // leaves the rest of the record alone.
        GraphObject go = new();
        go.Set(nameof(archiveDatabase.attached), attached);
        await _requestService.UpdateAsync(path, go, true);
    }

    private async Task UpgradeArchiveAsync(ActionRequest request)
    {
        bool ignoreOwner = request.GetParameter<bool>("ignoreOwner");
        string archivePath = request.Path.RemoveLastSegment().ToString(true);
        // All attributes are fetched because the checks below read databaseType and
        // databaseVersion, and IsMyDatabase works from the loaded record.
        var archive = await _requestService.GetAsync<archiveDatabase>(archivePath, ["*"]);
        // Configuration databases are rejected before the version check, so even an up-to-date
        // configuration database gets this error instead of the up-to-date log line.
        if (archive.databaseType == archiveDatabaseType.configuration)
        {
            throw new BadRequestException(Errors.Archive_ConfigurationUpgradeNotSupported);
        }
        // An equal version returns early without SetResult or SetHandlerId, so no job is started
        // and no result is set.
        if (archive.databaseVersion == _databaseMetadata.SchemaVersion)
        {
            logger.Info($"Archive database {archivePath} version is up to date");
            return;
        }
        // A database that IsMyDatabase does not claim can be upgraded only when the caller passes
        // ignoreOwner as true.
        if (!archive.IsMyDatabase() && !ignoreOwner)
        {
            logger.Info($"Archive database {archivePath} cannot be upgraded since other server owns it");
            throw new BadRequestException(Errors.Archive_CannotUpgradeForeignDatabase);
        }

        // The job object from the archive service becomes the action result, and this policy's Id
        // is recorded as the handler.
        var job = await _archiveService.RunUpgradeArchiveJobAsync(archive);
        request.SetResult(job);
        request.SetHandlerId(Id);
    }

    private async Task MakeDefaultArchiveAsync(ActionRequest request)
    {
        // The path is rebuilt from the collection and the request's last key, and only the three
        // attributes the checks need are read.
        var archive = await _requestService.GetAsync<archiveDatabase>(GraphPath.Build([GraphPath.ArchiveDatabases, request.Path.LastKey]), [nameof(archiveDatabase.id), nameof(archiveDatabase.databaseType), nameof(archiveDatabase.databaseVersion)]);
        if (archive.databaseType == archiveDatabaseType.configuration)
        {
            throw new BadRequestException(Errors.Archive_CannotSetAsDefaultArchive);
        }
        // Any version that differs from the current schema is rejected, whether it is older or
        // newer.
        if (archive.databaseVersion != _databaseMetadata.SchemaVersion)
        {
            throw new BadRequestException(Errors.Archive_DatabaseOutdated);
        }

        await _archiveService.SetDefaultArchiveAsync(archive);
        request.SetHandlerId(Id);
    }

    private async Task AddNewArchiveAsync(ActionRequest request)
    {
        // Server and database are required, and EnsureArg throws on null or empty. The other
        // parameters default to null, except createMissingDatabase, which defaults to true.
        string server = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("server"));
        string databaseName = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("database"));
        string? databasePath = request.GetParameter<string>("databasePath", null);
        bool sqlAuthentication = request.GetParameter<bool>("sqlAuthentication");
        string? user = request.GetParameter<string>("user", null);
        string? password = request.GetParameter<string>("password", null);
        string? additionalParameters = request.GetParameter<string>("additionalParameters", null);
        bool createMissingDatabase = request.GetParameter<bool>("createMissingDatabase", true);

        // Both values go through UriHelper.EscapeValue before they are placed inside single quotes
        // in the filter, and only the id of the first match is requested.
        var existing = await _requestService.SearchFirstAsync(GraphPath.ArchiveDatabases, [nameof(archiveDatabase.id)],
            [new FilterOption($"{nameof(archiveDatabase.server)} eq '{UriHelper.EscapeValue(server)}' and {nameof(archiveDatabase.name)} eq '{UriHelper.EscapeValue(databaseName)}'")])
            ;
        // Any existing record with the same server and name rejects the request, before anything
        // is initialized.
        if (existing is not null)
        {
            throw new BadRequestException(Errors.Storage_DatabaseInUse);
        }

        // New archives start as archive with a fresh 32-character hex id ("n" format leaves out the
        // dashes).
        var ad = new archiveDatabase
        {
            id = Guid.NewGuid().ToString("n"),
            name = databaseName,
            databaseType = archiveDatabaseType.archive,
            builtIn = false,
            server = server,
            user = user,
            password = password,
            additionalParameters = additionalParameters,
            sqlAuthentication = sqlAuthentication
        };

        // Initialization returns the storage settings and whether a new database was created. If
        // it throws, no record has been written yet, because CreateAsync comes later.
        var (dbsettings, created) = await _archiveService.InitializeArchiveAsync(ad, createMissingDatabase, databasePath);
        if (created)
        {
            // A newly created database becomes the configuration database only when no record of
            // that type exists yet. An existing database that is added always stays an archive.
            if (!(await _requestService.SearchAllAsync(GraphPath.ArchiveDatabases, [nameof(archiveDatabase.id)],
                [new FilterOption($"{nameof(archiveDatabase.databaseType)} eq '{archiveDatabaseType.configuration}'")]))
                .Any())
            {
                ad.databaseType = archiveDatabaseType.configuration;
            }
        }

        // The record is stored first, so its id can name the target under which the settings from
        // initialization are registered.
        var go = await _requestService.CreateAsync(GraphPath.ArchiveDatabases, ad);
        _connectionService.RegisterStorage(go.GetId().GetDatabaseTargetName(), dbsettings);
    }

    private async Task DeleteArchiveAsync(ActionRequest request)
    {
        bool force = request.GetParameter<bool>("force");
        // Setting force skips this lookup, so a configuration database can then be deleted too.
        if (!force)
        {
            var existing = (await _requestService.GetAsync<archiveDatabase>(GraphPath.Build([GraphPath.ArchiveDatabases, request.Path.LastKey])));
            if (existing.databaseType == archiveDatabaseType.configuration)
            {
                throw new BadRequestException(Errors.Archive_ActiveArchiveCannotBeDeleted);
            }
        }
        // As with attach, the action segment is stripped and the delete goes to the archive entity
        // itself.
        var path = request.Path.RemoveLastSegment().ToString(true);
        await _requestService.DeleteAsync(path);
    }
}

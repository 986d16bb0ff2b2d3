/*
 * Guards and serves a built-in storage settings record and three computed entity types (tables,
 * indexes and sessions) as a business-rule policy. When that one settings record is updated,
 * PreModifyAsync validates the incoming values, writes the recognised ones into the connection
 * service's settings and persists them once; PostModifyAsync then resets database health and
 * rechecks space thresholds. PostGetAsync fills the returned settings object with live server,
 * database, size, timeout, login and tier data, limited to the attributes the query asks for.
 * PreGetAsync and PreSearchAsync answer reads of the computed types straight from the database
 * schema and monitor services and record this policy's Id as the handler. Create, delete and
 * update of those computed types are refused.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Microsoft.Data.SqlClient;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ContractsModels = Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Policies
{
    /// <summary>
    /// Internal storage settings policy.
    /// </summary>
    public sealed class StorageSettingsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Entity types resolved once in the constructor; requests are matched against them by
        /// reference equality in _IsStorageRequest and _IsComputedInfoRequest.
        /// </summary>
        private readonly IEdmEntityType storageSettingType;
        private readonly IEdmEntityType tableType;
        private readonly IEdmEntityType indexType;
        private readonly IEdmEntityType sessionType;
        private readonly IEdmEntityType componentSettingType;

        /// <summary>
        /// Injected services. connectionService owns both the DataBaseSettings and the connection
        /// string that PreModifyAsync rewrites and PostGetAsync reads back.
        /// </summary>
        private readonly IDatabaseSchema databaseSchema;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IDatabaseMonitor databaseMonitor;
        private readonly IPersistentSettings persistentSettings;
        private readonly IDatabaseConnectionService connectionService;
        private readonly IDatabaseService databaseService;
        private readonly IDatabaseSecurityService databaseSecurityService;
        private readonly IFileStreamService fileStorage;
        private readonly ILocalDbManager localDbManager;
        private readonly IAnnotationHelper annotationHelper;
        private readonly IDatabaseHealth databaseHealth;
        private readonly IServerInformationService serverInformationService;

        /// <summary>
        /// Create an instance of this policy.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="schema">The data schema.</param>
        /// <param name="annotationHelper">Annotation helper.</param>
        /// <param name="databaseSchema">Database schema service.</param>
        /// <param name="databaseMetadata">database Metadata service instane.</param>
        /// <param name="databaseMonitor">Database monitor.</param>
        /// <param name="databaseService">Database service.</param>
        /// <param name="databaseSecurityService">Database security service.</param>
        /// <param name="localDbManager">Local DB Manager service.</param>
        /// <param name="persistentSettings">Storage persistent settings.</param>
        /// <param name="connectionService">The connection service.</param>
        /// <param name="serverInformationService">The server information service.</param>
        /// <param name="databaseHealth">Database health.</param>
        /// <param name="fileStorage">File storage.</param>
        public StorageSettingsPolicy(
            ILog logger, ISchema schema,
            IAnnotationHelper annotationHelper,
            IDatabaseSchema databaseSchema,
            IDatabaseMetadata databaseMetadata,
            IDatabaseMonitor databaseMonitor,
            IDatabaseService databaseService,
            IDatabaseSecurityService databaseSecurityService,
            ILocalDbManager localDbManager,
            IPersistentSettings persistentSettings,
            IDatabaseConnectionService connectionService,
            IServerInformationService serverInformationService,
            IDatabaseHealth databaseHealth,
            IFileStreamService fileStorage)
            : base(
                  logger,
                  PolicyType.BusinessRule,
                  BuiltinPolicyId.StorageSettings)
        {
            this.databaseSchema = databaseSchema;
            this.persistentSettings = persistentSettings;
            this.databaseMetadata = databaseMetadata;
            this.databaseMonitor = databaseMonitor;
            this.connectionService = connectionService;
            this.databaseService = databaseService;
            this.fileStorage = fileStorage;
            this.localDbManager = localDbManager;
            this.annotationHelper = annotationHelper;
            this.databaseHealth = databaseHealth;
            this.databaseSecurityService = databaseSecurityService;
            this.serverInformationService = serverInformationService;

            // Looked up by schema name; componentSettings and storageSettings both count as the
            // storage record, and the last three are the read-only computed types.
            this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
            this.storageSettingType = schema.GetEntityType("cyverex.graph.storageSettings");
            this.tableType = schema.GetEntityType("cyverex.graph.databaseTableInfo");
            this.indexType = schema.GetEntityType("cyverex.graph.databaseIndexInfo");
            this.sessionType = schema.GetEntityType("cyverex.graph.databaseSessionInfo");
        }

        /// <see cref="Policy.Contracts.IPolicy.PreModifyAsync" />
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Only the settings record with the fixed key is handled here; any other request
            // reaches the else branch, which rejects updates of the computed types.
            if (this._IsStorageRequest(request))
            {
                // Only updates change persisted settings; other modify requests on the storage
                // record pass through without these checks.
                if (request is UpdateEntityRequest updateRequest)
                {
                    GraphObject entity = updateRequest.Item;
                    // Settings and builder are fetched once, changed in place by the loop below,
                    // and saved together only after every property has been checked.
                    DataBaseSettings databaseSettings = this.connectionService.GetSettings();
                    SqlConnectionStringBuilder connectionString = this.connectionService.CreateBuilder();
                    bool updatedSettings = false;
                    // Each property is validated as it is met. A bad value throws
                    // BadRequestException before PersistSettings is reached, so nothing from this
                    // request is saved.
                    foreach (KeyValuePair<string, object> prop in entity.Properties)
                    {
                        if (prop.Key == "commandTimeout")
                        {
                            // After this check the value is a boxed int from 5 to 3600, so the
                            // cast below cannot fail; for example 30 passes, while 4, 3601 or the
                            // string "30" are rejected.
                            this._ValidateTimeout(prop.Key, prop.Value);
                            databaseSettings.CommandTimeout = (int)prop.Value;
                            updatedSettings = true;
                        }
                        else if (prop.Key == "connectionTimeout")
                        {
                            this._ValidateTimeout(prop.Key, prop.Value);
                            // The connection timeout lives in the connection string rather than in
                            // DataBaseSettings, so it goes into the builder, which is serialized
                            // back into the settings before they are saved.
                            connectionString.ConnectTimeout = (int)prop.Value;
                            updatedSettings = true;
                        }
                        else if (prop.Key == "maintenanceLockTimeout")
                        {
                            this._ValidateTimeout(prop.Key, prop.Value);
                            databaseSettings.MaintenanceLockTimeout = (int)prop.Value;
                            updatedSettings = true;
                        }
                        else if (prop.Key == "maintenanceCommandTimeout")
                        {
                            this._ValidateTimeout(prop.Key, prop.Value);
                            databaseSettings.MaintenanceCommandTimeout = (int)prop.Value;
                            updatedSettings = true;
                        }
                        else if (prop.Key == "retriableErrors")
                        {
                            // Converts the graph collection to typed entries; when the collection
                            // is missing the result is null and the stored list is left untouched.
                            storageRetriableError[] retriableErrors =
                                entity.GetAsGraphCollection(prop.Key)?.
                                    Select(a => a.ToDerivedType<storageRetriableError>())?.ToArray();
                            if (retriableErrors != null)
                            {
                                // An empty array skips validation and still replaces RetryErrors
                                // with an empty list, which clears all retry rules.
                                this._ValidateErrors(retriableErrors);
                                // Maps each graph entry to the storage form field by field; the
                                // whole list is replaced, not merged.
                                databaseSettings.RetryErrors = retriableErrors.
                                    Select(a => new StorageRetryError() { ErrorCode = a.errorCode, MaxRetries = a.maxRetries, RetryDelay = a.retryDelay }).
                                    ToArray();
                                updatedSettings = true;
                            }
                        }
                        else if (prop.Key == "fileStoragePath") await this._ValidateFileStorage(prop.Value);
                        else if (prop.Key == "dataCollectionUsedSpaceThreshold" || prop.Key == "usedSpaceAlertThreshold")
                            this._ValidatePercentage(prop.Key, prop.Value);
                    }

                    // Skipped when no timeout or retry value was given, so a request holding only
                    // other properties leaves the saved settings as they were.
                    if (updatedSettings)
                    {
                        // The connection string is rebuilt from the builder even when only a
                        // DataBaseSettings field changed, so both are saved together.
                        databaseSettings.ConnectionString = connectionString.ToString();
                        this.connectionService.PersistSettings(databaseSettings);
                    }
                }
            }
            else if (this._IsComputedInfoRequest(request) && request is UpdateEntityRequest)
                throw new NotAllowedException(Errors.Provider_ModifyNotAllowed, request.EntityType?.Name);
        }

        /// <see cref="Policy.Contracts.IPolicy.PostModifyAsync" />
        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (this._IsStorageRequest(request))
            {
                // Runs after any change to the storage record, so health state is re-evaluated
                // against the values just saved.
                this.databaseHealth.Reset();
                await this.databaseHealth.CheckSpaceReachedThresholdAsync();
            }
        }

        /// <see cref="Policy.Contracts.IPolicy.PreCreateAsync" />
        public override Task PreCreateAsync(CreateRequest request)
        {
            // The computed types come straight from the database and cannot be created, just as
            // delete is refused below and update is refused in PreModifyAsync.
            if (this._IsComputedInfoRequest(request))
                throw new NotAllowedException(Errors.Provider_CreateNotAllowed, request.EntityType?.Name);

            return Task.CompletedTask;
        }

        /// <see cref="Policy.Contracts.IPolicy.PreDeleteAsync" />
        public override Task PreDeleteAsync(DeleteRequest request)
        {
            // Same rule as PreCreateAsync, applied to delete requests for tables, indexes and
            // sessions.
            if (this._IsComputedInfoRequest(request))
                throw new NotAllowedException(Errors.Provider_DeleteNotAllowed, request.EntityType?.Name);

            return Task.CompletedTask;
        }

        /// <see cref="Policy.Contracts.IPolicy.PostGetAsync" />
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Adds live values to the stored item on top of what was already loaded; each block
            // runs only when its attributes are requested.
            if (this._IsStorageRequest(request))
            {
                ContractsModels.GraphObject settings = request.GetResponse().Item;
                SqlConnectionStringBuilder connectionString = this.connectionService.CreateBuilder();
                DataBaseSettings databaseSettings = this.connectionService.GetSettings();
                IQueryAttributes attrs = request.Attributes;

                // Values taken from the in-memory connection string and settings are tested with
                // IsSelectedOrDefault, while most of the awaited queries below run only under
                // IsAllOrSelectedAnyOf.
                if (attrs.IsSelectedOrDefault("serverInstance"))
                    settings.Set("serverInstance", connectionString.DataSource);

                if (attrs.IsAllOrSelectedAnyOf("serverVersion"))
                    settings.Set("serverVersion", this.databaseMetadata.ServerInfo?.FullVersionText);

                if (attrs.IsSelectedOrDefault("database"))
                    settings.Set("database", connectionString.InitialCatalog);

                if (attrs.IsAllOrSelectedAnyOf("databasePath"))
                    settings.Set("databasePath", await this.databaseService.GetPathAsync(connectionString.InitialCatalog));

                if (attrs.IsAllOrSelectedAnyOf("databaseMaxSize"))
                {
                    long maxSize = await this.databaseMetadata.GetMaxDatabaseSizeAsync();
                    // A maximum size of zero leaves databaseMaxSize unset rather than showing a
                    // zero size.
                    if (maxSize != 0)
                        settings.Set("databaseMaxSize", maxSize.FormatSize());
                }

                // One size query fills four properties; databaseMaxSize is also in the list, so
                // asking for it runs this query as well, even though this block never sets it.
                if (attrs.IsAllOrSelectedAnyOf("databaseSize", "databaseUsedSize", "databaseMaxSize", "logSize", "logUsedSize"))
                {
                    DatabaseSize size = await this.databaseMetadata.GetDatabaseSizeAsync();
                    string allocatedSize = size.RowsAllocated.FormatSize();
                    double allocatedSpacePercentage = await this.databaseMetadata.GetAllocatedSpacePercentageAsync();
                    // Appends the percentage with two decimals, for example 42.5 becomes
                    // "(42.50%)" after the formatted size; a percentage of zero shows the size
                    // alone.
                    if (allocatedSpacePercentage != 0)
                        allocatedSize = $"{allocatedSize} ({allocatedSpacePercentage.ToString("0.00")}%)";
                    settings.Set("databaseSize", allocatedSize);

                    string usedSize = size.RowsUsed.FormatSize();
                    double usedSpacePercentage = await this.databaseMetadata.GetUsedSpacePercentageAsync();
                    if (usedSpacePercentage != 0)
                        usedSize = $"{usedSize} ({usedSpacePercentage.ToString("0.00")}%)";
                    settings.Set("databaseUsedSize", usedSize);

                    settings.Set("logSize", size.LogsAllocated.FormatSize());
                    settings.Set("logUsedSize", size.LogsUsed.FormatSize());
                }

                if (attrs.IsAllOrSelectedAnyOf("databaseVersion"))
                    settings.Set("databaseVersion", this.databaseMetadata.GetDatabaseVersion());

                if (attrs.IsSelectedOrDefault("connectionTimeout"))
                    settings.Set("connectionTimeout", connectionString.ConnectTimeout);

                if (attrs.IsSelectedOrDefault("commandTimeout"))
                    settings.Set("commandTimeout", databaseSettings.CommandTimeout);

                if (attrs.IsSelectedOrDefault("maintenanceLockTimeout"))
                    settings.Set("maintenanceLockTimeout", databaseSettings.MaintenanceLockTimeout);

                if (attrs.IsSelectedOrDefault("maintenanceCommandTimeout"))
                    settings.Set("maintenanceCommandTimeout", databaseSettings.MaintenanceCommandTimeout);

                if (attrs.IsSelectedOrDefault("maintenanceCommandTimeout"))
                    settings.Set("maintenanceCommandTimeout", databaseSettings.MaintenanceCommandTimeout);

                // Mirrors the mapping in PreModifyAsync in the other direction; a null RetryErrors
                // list is set as null.
                if (attrs.IsSelectedOrDefault("retriableErrors"))
                    settings.Set("retriableErrors", databaseSettings.RetryErrors?.
                        Select(a => new storageRetriableError()
                        { errorCode = a.ErrorCode, maxRetries = a.MaxRetries, retryDelay = a.RetryDelay }).ToArray());

                if (attrs.IsAllOrSelectedAnyOf("instancePipeName"))
                {
                    // The pipe name exists only when a local database is configured; otherwise the
                    // property stays unset.
                    if (this.localDbManager.Configured)
                    {
                        InstanceInfo info = this.localDbManager.GetInstanceInfo();
                        settings.Set("instancePipeName", info.NamedPipe);
                    }
                }

                if (attrs.IsAllOrSelectedAnyOf("currentLoginName", "currentUserName"))
                {
                    // Both names are set together even if only one was asked for; a null principal
                    // leaves both unset.
                    StorageSecurityPrincipal principal = await this.databaseSecurityService.GetCurrentPrincipalAsync();
                    if (principal != null)
                    {
                        settings.Set("currentLoginName", principal.LoginName);
                        settings.Set("currentUserName", principal.DatabaseUserName);
                    }
                }

                // IsAzure is checked first, so the tier query only runs against Azure databases,
                // and a null tier leaves the property unset.
                if (this.databaseMetadata.IsAzure && attrs.IsAllOrSelectedAnyOf("azureServiceTier"))
                {
                    azureDatabaseTier tier = await this.databaseMetadata.GetAzureTierAsync();
                    if (tier != null)
                        settings.Set("azureServiceTier", tier.displayName);
                }
            }
        }

        /// <see cref="Policy.Contracts.IPolicy.PreGetAsync" />
        public override async Task PreGetAsync(GetObjectRequest request)
        {
            // Only tables, indexes and sessions are answered here; every other request returns
            // untouched.
            if (!this._IsComputedInfoRequest(request))
                return;

            GraphObject result = null;
            if (request.EntityType == this.tableType)
            {
                // The key must parse as a long table id; both a bad key and an unknown table give
                // NotFoundException.
                if (!long.TryParse(request.Path.LastKey, out long tableId))
                    throw new NotFoundException();

                TableInfo table = await this.databaseSchema.GetTableByIdAsync(tableId);
                if (table == null)
                    throw new NotFoundException();

                result = table.Convert();
            }
            else if (request.EntityType == this.indexType)
            {
                // Index keys have the form tableId_indexId, so "12_3" gives table 12 and index 3.
                // Only the first and last parts are read, and a key without an underscore, such as
                // "12", is not found.
                string[] ids = request.Path.LastKey.Split("_");
                if (ids.Length < 2
                    || !long.TryParse(ids.First(), out long tableId)
                    || !long.TryParse(ids.Last(), out long indexId))
                    throw new NotFoundException();

                IndexInfo index = await this.databaseSchema.GetIndexByIdAsync(tableId, indexId);
                if (index == null)
                    throw new NotFoundException();

                result = index.Convert();
            }
            else if (request.EntityType == this.sessionType)
            {
                // Session keys are int ids; a bad key or a missing session gives
                // NotFoundException.
                if (!int.TryParse(request.Path.LastKey, out int sessionId))
                    throw new NotFoundException();

                result = await this.databaseMonitor.GetSessionAsync(sessionId);
                if (result == null)
                    throw new NotFoundException();
            }

            if (result != null)
            {
                // Stores the object and this policy's Id on the request, so the result comes from
                // the database services and not from stored entities.
                request.SetResult(result);
                request.SetHandlerId(this.Id);
            }
        }

        /// <see cref="Policy.Contracts.IPolicy.PreSearchAsync" />
        public override async Task PreSearchAsync(SearchRequest request)
        {
            // Only navigation searches are handled, and the property name must match the entity
            // type, for example tables with databaseTableInfo.
            if (!(request is SearchNavigationRequest searchRequest))
                return;

            IEnumerable<GraphObject> result = null;
            if (request.EntityType == this.tableType && searchRequest.PropertyName.Equals("tables"))
            {
                result = (await this.databaseSchema.GetTablesAsync()).
                    Select(a => a.Convert());
            }
            else if (request.EntityType == this.indexType && searchRequest.PropertyName.Equals("indexes"))
            {
                // Sorted by used space before duplicates with the same name plus table name are
                // dropped, so the entry kept for each pair is meant to be the largest one.
                result = (await this.databaseSchema.GetIndexesAsync()).
                    OrderByDescending(a => a.UsedSpace).
                    DistinctBy(a => a.Name + a.TableName).Select(a => a.Convert());
            }
            else if (request.EntityType == this.sessionType && searchRequest.PropertyName.Equals("sessions"))
            {
                result = await this.databaseMonitor.GetSessionsAsync();
            }

            if (result != null)
            {
                IQueryOrder order = request.QueryOptions?.Order;
                // Sorting, skip and top are applied here in memory, because these results do not
                // come from a stored query.
                if (order?.Value != null)
                {
                    // The first word of the order value is taken as the property, for example
                    // "usedSpace desc" gives usedSpace; the direction comes from order.Direction.
                    string prop = order.Value.Split(" ").First();
                    // Space properties hold formatted size text, so they are sorted by the parsed
                    // size rather than as strings; a missing value is read as an empty string.
                    if (prop == "totalSpace" || prop == "usedSpace" || prop == "unusedSpace")
                    {
                        result = order.Direction == OrderByDirection.Ascending
                            ? result.OrderBy(item => item.Get<string>(prop, string.Empty).ParseSize())
                            : result.OrderByDescending(item => item.Get<string>(prop, string.Empty).ParseSize());
                    }
                    else
                    {
                        result = order.Direction == OrderByDirection.Ascending
                            ? result.OrderBy(item => item.Get(prop))
                            : result.OrderByDescending(item => item.Get(prop));
                    }
                }

                // Zero means no paging, so Skip and Top are applied only when set.
                if (request.QueryOptions.Skip != 0)
                    result = result.Skip(request.QueryOptions.Skip);

                if (request.QueryOptions.Top != 0)
                    result = result.Take(request.QueryOptions.Top);

                request.SetResult(new CollectionSearchResultsEnumerator(result));
                request.SetHandlerId(this.Id);
            }
        }

        private bool _IsStorageRequest(Request request)
        {
            // True only for either settings entity type combined with the one fixed record key;
            // any other key on these types is treated as a normal request.
            return (request.EntityType == this.componentSettingType || request.EntityType == this.storageSettingType)
                && request.Path.LastKey.IsIdEqual("094781F7-355B-4B95-8452-716CB95380B0");
        }

        private bool _IsComputedInfoRequest(Request request)
        {
            // Entity types built from live database information instead of stored records.
            return request.EntityType == this.tableType
                || request.EntityType == this.indexType
                || request.EntityType == this.sessionType;
        }

        /// <summary>
        /// Accepts only a boxed int from 5 to 3600 seconds inclusive; a long, a string or null
        /// fails the type test with the same message, which names the display name and the range.
        /// </summary>
        private void _ValidateTimeout(string propName, object value)
        {
            const int minTimeout = 5;
            const int maxTimeout = 3600; // 1 hour
            if (!(value is int v))
                throw new BadRequestException(string.Format(
                    Errors.Storage_InvalidTimeoutValue,
                    this._GetPropertyName(propName),
                    minTimeout,
                    maxTimeout));

            int timeout = (int)value;
            if (timeout < minTimeout || timeout > maxTimeout)
                throw new BadRequestException(string.Format(
                    Errors.Storage_InvalidTimeoutValue,
                    this._GetPropertyName(propName),
                    minTimeout,
                    maxTimeout));
        }

        /// <summary>
        /// Accepts only a boxed int from 0 to 100 inclusive, for example 100 passes and 101 or -1
        /// fail; the message gives the range.
        /// </summary>
        private void _ValidatePercentage(string propName, object value)
        {
            const int minTimeout = 0;
            const int maxTimeout = 100;
            if (!(value is int v))
                throw new BadRequestException(string.Format(
                    Errors.Storage_InvalidValue,
                    this._GetPropertyName(propName),
                    minTimeout,
                    maxTimeout));

            int timeout = (int)value;
            if (timeout < minTimeout || timeout > maxTimeout)
                throw new BadRequestException(string.Format(
                    Errors.Storage_InvalidValue,
                    this._GetPropertyName(propName),
                    minTimeout,
                    maxTimeout));
        }

        /// <summary>
        /// Each entry needs retryDelay from 0 to 30 and maxRetries from 0 to 20, inclusive; the
        /// first failing entry throws, and a null or empty list passes.
        /// </summary>
        private void _ValidateErrors(IEnumerable<storageRetriableError> errors)
        {
            if (errors == null || !errors.Any())
                return;

            foreach (storageRetriableError error in errors)
            {
                if (error.retryDelay < 0 || error.retryDelay > 30)
                    throw new BadRequestException(string.Format(
                        Errors.Storage_InvalidValue,
                        this._GetPropertyName("cyverex.graph.storageRetriableError", "retryDelay"),
                        0,
                        30));

                if (error.maxRetries < 0 || error.maxRetries > 20)
                    throw new BadRequestException(string.Format(
                        Errors.Storage_InvalidValue,
                        this._GetPropertyName("cyverex.graph.storageRetriableError", "maxRetries"),
                        0,
                        20));
            }
        }

        /// <summary>
        /// Shorthand for properties of the storageSettings type, used for messages about top-level
        /// settings.
        /// </summary>
        private string _GetPropertyName(string propName)
        {
            return this._GetPropertyName("cyverex.graph.storageSettings", propName);
        }

        private string _GetPropertyName(string type, string propName)
        {
            // Prefers the display name from schema annotations and falls back to a beautified form
            // of the raw property name.
            return this.annotationHelper.GetDisplayName(type, propName) ?? DisplayNameHelper.Beautify(propName);
        }

        /// <summary>
        /// A non-string value, null included, throws BadRequestException with no message; a string
        /// is passed to the file storage service, and PreModifyAsync awaits its check.
        /// </summary>
        private Task _ValidateFileStorage(object value)
        {
            if (!(value is string))
                throw new BadRequestException();

            return this.fileStorage.ValidateAsync(value as string);
        }
    }
}

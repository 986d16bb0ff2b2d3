/*
 * Handles database configuration actions on the storage settings entity and adjusts the action
 * annotations returned for it. Before execution, configureDatabase validates the target,
 * initialises storage from the check result and starts a migration job. validateDatabase runs only
 * the validation, while configureCredentials and changePassword pass their parameters to the
 * security service after checking them. A handled branch claims the request with this policy's id.
 * After effectiveActionAnnotations, the credentials and password actions are hidden or adjusted
 * according to the current connection string.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using System.Linq;
using System.Threading.Tasks;
using SysEnvironment = System.Environment;
using SysStringComparison = System.StringComparison;

namespace Cyverex.ServiceManager.Storage.Policies
{
    internal sealed class StorageMigrationPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType storageSettingType;
        private readonly IMigrationService migrationService;
        private readonly IDatabaseConnectionService connectionService;
        private readonly IDatabaseSecurityService databaseSecurityService;

        public StorageMigrationPolicy(ILog logger, ISchema schema, IDatabaseConnectionService connectionService, IDatabaseSecurityService databaseSecurityService, IMigrationService migrationService)
            : base(logger, PolicyType.Shared, BuiltinPolicyId.StorageMigration)
        {
            this.storageSettingType = schema.GetEntityType("cyverex.graph.storageSettings");
            this.migrationService = migrationService;
            this.connectionService = connectionService;
            this.databaseSecurityService = databaseSecurityService;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // The branches are exclusive, so at most one action is handled per request, and each
            // is tied to the storage settings type.
            if (request.IsMatch("configureDatabase", this.storageSettingType))
            {
                var server = request.GetParameter<string>("server");
                var database = request.GetParameter<string>("database");
                var databasePath = request.GetParameter<string>("databasePath");
                var user = request.GetParameter<string>("user");
                var password = request.GetParameter<string>("password");
                var additional = request.GetParameter<string>("additionalParameters");

                var restart = request.GetParameter<bool>("restart");

                var sqlAuth = request.GetParameter<bool>("sqlAuthentication");
                var ignoreOwner = request.GetParameter<bool>("overrideOwner");
                var copyData = request.GetParameter<bool>("copyData");
                var createDatabase = request.GetParameter<bool>("createMissingDatabase");

                // Validation throws on bad input before InitStorageAsync or RunJobAsync is
                // reached.
                var check = await this.ValidateDatabaseAsync(server, database, databasePath, user, password, additional, sqlAuth, ignoreOwner, copyData, createDatabase);

                // Storage is initialised from the settings the check returned. The migration job
                // then receives the raw parameters again, including restart, which validation
                // never sees.
                await this.migrationService.InitStorageAsync(check.Settings, false, false, false, false);

                await this.migrationService.RunJobAsync(server, database, databasePath, user, password, additional, ignoreOwner, copyData, restart);

                request.SetHandlerId(this.Id);
            }
            else if (request.IsMatch("validateDatabase", this.storageSettingType))
            {
                var server = request.GetParameter<string>("server");
                var database = request.GetParameter<string>("database");
                var databasePath = request.GetParameter<string>("databasePath");
                var user = request.GetParameter<string>("user");
                var password = request.GetParameter<string>("password");
                var additional = request.GetParameter<string>("additionalParameters");
                var sqlAuth = request.GetParameter<bool>("sqlAuthentication");
                var ignoreOwner = request.GetParameter<bool>("overrideOwner");
                var copyData = request.GetParameter<bool>("copyData");
                var createDatabase = request.GetParameter<bool>("createMissingDatabase");

                // The check result is discarded; the action succeeds when validation throws
                // nothing.
                await this.ValidateDatabaseAsync(server, database, databasePath, user, password, additional, sqlAuth, ignoreOwner, copyData, createDatabase);

                request.SetHandlerId(this.Id);
            }
            else if (request.IsMatch("configureCredentials", this.storageSettingType))
            {
                var sqlAuth = request.GetParameter<bool>("sqlAuthentication");
                var login = request.GetParameter<string>("user");
                var password = request.GetParameter<string>("password");

                // Login and password are required only with SQL authentication. Under integrated
                // authentication they are passed on as given, possibly null or empty.
                if (sqlAuth)
                {
                    if (string.IsNullOrEmpty(login))
                    {
                        throw new BadRequestException(Messages.Storage_LoginIsEmpty);
                    }

                    if (string.IsNullOrEmpty(password))
                    {
                        throw new BadRequestException(Messages.Storage_PasswordIsEmpty);
                    }
                }

                await this.databaseSecurityService.ConfigureAuthenticationAsync(sqlAuth, login, password);

                request.SetHandlerId(this.Id);
            }
            else if (request.IsMatch("changePassword", this.storageSettingType))
            {
                var builder = this.connectionService.CreateBuilder();

                // Whether a password change is allowed depends on the current connection, not on
                // the request. A local DB, integrated security or a connection without a user id
                // each rejects it with a bad request that carries no message.
                if (builder.IsLocalDb() || builder.IntegratedSecurity || string.IsNullOrEmpty(builder.UserID))
                {
                    throw new BadRequestException();
                }

                var password = request.GetParameter<string>("newPassword");

                if (string.IsNullOrEmpty(password))
                {
                    throw new BadRequestException(Messages.Storage_PasswordIsEmpty);
                }

                await this.databaseSecurityService.ChangeCurrentPasswordAsync(password);

                request.SetHandlerId(this.Id);
            }
        }

        public override Task PostExecuteAsync(ActionRequest request)
        {
            // Only effectiveActionAnnotations is post-processed, and only when its result is a
            // sequence of effectiveAnnotation; anything else passes through unchanged.
            if (!request.Action.Is("effectiveActionAnnotations"))
            {
                return Task.CompletedTask;
            }

            if (request.GetResponse().Result is not System.Collections.Generic.IEnumerable<ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation> annotations)
            {
                return Task.CompletedTask;
            }

            if (request.EntityType == this.storageSettingType)
            {
                var credAction = annotations.GetOperationAnnotation("cyverex.graph.configureCredentials");
                var pwdAction = annotations.GetOperationAnnotation("cyverex.graph.changePassword");

                // If neither annotation is present, there is nothing to hide or adjust.
                if (credAction == null && pwdAction == null)
                {
                    return Task.CompletedTask;
                }

                var builder = this.connectionService.CreateBuilder();

                if (builder.IsLocalDb())
                {
                    // A local DB hides both actions and returns early, so the sqlAuthentication
                    // default below is never set in this case.
                    request.SetResult(annotations.Where(a => a != credAction && a != pwdAction).ToArray());

                    return Task.CompletedTask;
                }
                else if (builder.IntegratedSecurity || string.IsNullOrEmpty(builder.UserID))
                {
                    // Only the password action is dropped here. Where keeps the same annotation
                    // instances, so credAction is still in the new result and its parameter
                    // default set below shows up there.
                    request.SetResult(annotations.Where(a => a != pwdAction).ToArray());
                }
                else
                {
                    // With SQL authentication active, both actions stay, and the password
                    // confirmation text is formatted with the current user id.
                    pwdAction?.Set(ShortTerms.ConfirmationText, Messages.Storage_ChangePasswordConfirmation.SafeFormat(builder.UserID));
                }

                // A missing credentials action yields null, and Get falls back to null when the
                // parameter list is absent; an empty list is skipped as well.
                var parameters = credAction?.Get(ShortTerms.ActionParameters, (System.Collections.Generic.IEnumerable<ServiceManager.Schema.Contracts.Models.GraphObject>)null);

                if (parameters != null && parameters.Any())
                {
                    var sqlAuth = parameters.FirstOrDefault(a => a.GetName().Equals("sqlAuthentication", SysStringComparison.OrdinalIgnoreCase));

                    // The default mirrors the current mode: "false" under integrated security,
                    // otherwise "true". For example, a connection with a user id and no integrated
                    // security preselects SQL authentication.
                    sqlAuth?.Set(ShortTerms.DefaultValue, builder.IntegratedSecurity ? "false" : "true");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The checks run in a fixed order: credentials first, then a missing database unless
        /// createDatabase is set, then copyData into a database that already has tables, then
        /// tables owned by another machine unless ignoreOwner is set. The check result is returned
        /// for the caller's initialisation step.
        /// </summary>
        private async Task<Contracts.MigrationCheckResult> ValidateDatabaseAsync(string server, string database, string databasePath, string user, string password, string additional, bool sqlAuth, bool ignoreOwner, bool copyData, bool createDatabase)
        {
            if (sqlAuth)
            {
                if (string.IsNullOrEmpty(user))
                {
                    throw new BadRequestException(Errors.Storage_SqlAuthEmptyUser);
                }

                if (string.IsNullOrEmpty(password))
                {
                    throw new BadRequestException(Errors.Storage_SqlAuthEmptyPassword);
                }
            }

            // User and password are passed as null when SQL authentication is off, so values
            // supplied with integrated security never reach the check.
            var result = await this.migrationService.CheckAsync(server, database, databasePath, sqlAuth ? user : null, sqlAuth ? password : null, additional, false);

            if (!result.DatabaseExists && !createDatabase)
            {
                throw new BadRequestException(string.Format(Errors.Storage_DatabaseMissing, database));
            }

            if (result.TablesExist && copyData)
            {
                throw new ConflictException(Errors.Storage_DatabaseAlreadyInitialized);
            }

            // The owner is compared with the machine name case-insensitively, e.g. owner "SRV01"
            // on machine "srv01" passes. A null owner or a database without tables also passes.
            if (!ignoreOwner && result.TablesExist && result.Owner != null && !result.Owner.Equals(SysEnvironment.MachineName, SysStringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException(string.Format(Errors.Storage_DatabaseOwnerMismatch, database, result.Owner));
            }

            return result;
        }
    }
}

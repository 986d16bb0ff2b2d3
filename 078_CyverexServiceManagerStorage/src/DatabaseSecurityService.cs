/*
 * Manages SQL Server logins, database users, role grants and the stored connection credentials
 * behind the connection service. The grant methods first create a Windows login when the account
 * name has exactly one backslash, then run T-SQL against the target database or master.
 * ConfigureAuthenticationAsync and ChangeCurrentPasswordAsync derive a new connection string from
 * the current one and prove it works, by a permission check or a server password change. Only
 * after that proof do they hand the string back through UpdateConnectionString. Most database
 * errors pass through the error translator, and syntax errors are turned into
 * InvalidLoginException.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Dapper;
using log4net;
using Microsoft.Data.SqlClient;
using System.Data.SqlTypes;
using ExceptionSource = Cyverex.ServiceManager.Common.Contracts.Exceptions.ExceptionSource;

namespace Cyverex.ServiceManager.Storage
{
    // https://learn.microsoft.com/en-us/sql/relational-databases/security/choosing-an-authentication-mode?view=sql-server-ver16
    // Windows authentication is specified with either Integrated Security=true or Integrated Security=SSPI. Using Integrated Security=false results in an exception.
    //  SQL Server authentication with a user name and password is specified with Integrated Security=false.
    public class DatabaseSecurityService : IDatabaseSecurityService
    {
        private readonly ILog logger;
        /// <summary>
        /// Source of every connection used here: the storage database, master, or an explicit
        /// connection string. It also holds the stored connection string that the authentication
        /// methods replace.
        /// </summary>
        private readonly IDatabaseConnectionService connectionService;
        private readonly IStorageErrorTranslator errorTranslator;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IPersistentSettings persistentSettings;

        public DatabaseSecurityService(IDatabaseConnectionService connectionFactory, IStorageErrorTranslator errorTranslator, IDatabaseMetadata databaseMetadata, IPersistentSettings persistentSettings, ILog logger)
        {
            this.logger = logger;
            connectionService = connectionFactory;
            this.errorTranslator = errorTranslator;
            this.databaseMetadata = databaseMetadata;
            this.persistentSettings = persistentSettings;
        }

        /// <summary>
        /// Maps login to a user in the storage database and adds that user to db_owner. A login
        /// already mapped under a different user name reuses that user, unless it is dbo. An
        /// existing user of the same name is accepted as it is. The storage value goes straight to
        /// OpenAsync.
        /// </summary>
        public async Task GrantOwnerAsync(string login, string? storage = null)
        {
            // Runs before CREATE USER ... FROM LOGIN, which needs the server login to exist
            // already. For names without exactly one backslash it does nothing.
            await EnsureWindowsLoginAsync(login);

            using var connection = await connectionService.OpenAsync(storage);
            logger.Info($"SQL: creating db user {login}");
            // The name passed to sp_addrolemember. It starts as the login and changes only when a
            // different-named mapping is found and reused.
            var dbUSer = login;
            try
            {
                // Doubling ] keeps the name inside the bracketed identifier, so a]b becomes
                // [a]]b].
                var escapedLogin = login?.Replace("]", "]]");
                var sql = $"CREATE USER [{escapedLogin}] FROM LOGIN [{escapedLogin}];";
                await connection.ExecuteAsync(sql);
            }
            catch (Exception ex)
            {
                // The error is translated once, and its type decides whether the failure can be
                // recovered or is rethrown.
                var translated = errorTranslator.Translate(ex);
                logger.Info($"Unable to create user for login {login}: {ex.Message}");

                if (translated is AccountDifferentNameException)
                {
                    // Finds the database user that shares the login's SID, which is the user the
                    // login is already mapped to under another name.
                    var sql = "select dp.name as dbuser from sys.server_principals sp join sys.database_principals dp on dp.sid = sp.sid where sp.name = @name";
                    var dbUsers = await connection.QueryAsync(sql, new { name = login });
                    // With no mapped user found, the name conflict cannot be resolved, so the
                    // translated error is thrown.
                    if (!dbUsers.Any())
                    {
                        throw translated;
                    }

                    var mappedDbUser = dbUsers.First().dbuser as string;
                    logger.Info($"SQL: login {login} is already mapped to the user {mappedDbUser}");
                    // A null or dbo mapping is not reused, and the translated error is thrown
                    // instead.
                    if (mappedDbUser != null && mappedDbUser != "dbo")
                    {
                        // reuse existing mapping
                        dbUSer = mappedDbUser;
                    }
                    else
                    {
                        throw translated;
                    }
                }
                else if (translated is UserExistsException)
                {
                    // eat
                }
                else if (translated is InvalidSyntaxException)
                {
                    // does that mean name is bad? or it should be in quotes
                    throw new InvalidLoginException(translated);
                }
                else
                {
                    // Unrecognised errors rethrow the original exception rather than the
                    // translated one, which keeps its stack trace.
                    throw;
                }
            }

            logger.Info($"SQL: granting db_owner permissions to {login} ({dbUSer})");
            try
            {
                // The role grant runs against the database user in dbUSer, which is the mapped
                // user when an existing mapping was reused.
                var sql = "exec sp_addrolemember @rolename = [db_owner], @membername = @login;";
                // The member name is passed as a parameter because sp_addrolemember takes it as an
                // argument value, not as an identifier in the statement text.
                await connection.ExecuteAsync(sql, new { login = dbUSer });
                logger.Info($"SQL: db_owner permissions granted to {login} ({dbUSer})");
            }
            catch (Exception ex)
            {
                // Syntax errors become InvalidLoginException, and any other error surfaces in
                // translated form.
                TranslateLoginErrorAndThrow(ex);
            }
        }

        /// <summary>
        /// Adds the login to the sysadmin server role. It runs on master, after making sure a
        /// Windows login exists.
        /// </summary>
        public async Task GrantSysAdminAsync(string login)
        {
            await EnsureWindowsLoginAsync(login);

            using var masterConnection = await connectionService.OpenMasterAsync();
            // In an EXEC argument list, a bracketed name such as [sysadmin] is read as a character
            // string value.
            var sql = "EXEC SP_ADDSRVROLEMEMBER @name, [sysadmin];";

            logger.Info($"SQL: granting sys admin permissions to {login}");
            try
            {
                await masterConnection.ExecuteAsync(sql, new { name = login });
                logger.Info($"SQL: sys admin permissions granted to {login}");
            }
            catch (Exception ex)
            {
                TranslateLoginErrorAndThrow(ex);
            }
        }

        /// <summary>
        /// Creates a server login for a Windows account. An existing login surfaces as whatever the
        /// translator maps it to, and EnsureWindowsLoginAsync tolerates it when that is
        /// PrincipalExistsException.
        /// </summary>
        public async Task CreateWindowsLoginAsync(string account)
        {
            using var masterConnection = await connectionService.OpenMasterAsync();

            try
            {
                var sql = "CREATE LOGIN [" + account?.Replace("]", "]]") + "] FROM WINDOWS;";

                logger.Info($"SQL: creating login for {account}");
                await masterConnection.ExecuteAsync(sql);
                logger.Info($"SQL: created login for {account}");
            }
            catch (Exception ex)
            {
                TranslateLoginErrorAndThrow(ex);
            }
        }

        /// <summary>
        /// Rewrites the stored connection string for Windows or SQL authentication. A LocalDB
        /// connection fails with BadRequestException before anything changes.
        /// </summary>
        public async Task ConfigureAuthenticationAsync(bool sqlAthentication, string? user = null, string? password = null)
        {
            var builder = connectionService.CreateBuilder();
            if (builder.IsLocalDb())
            {
                throw new BadRequestException();
            }

            // two supported auth modes for config connection-string
            if (string.IsNullOrEmpty(user) || !sqlAthentication)
            {
                // Windows authentication is used whenever SQL authentication is off or no user
                // name is given, so a SQL request without a user falls back to integrated
                // security.
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = user;
                builder.Password = password;
            }

            // Only the mode flag and the user name are logged, not the password.
            logger.Warn($"Checking connection with new SQL creds {sqlAthentication}:{user}");
            var connectionString = builder.ToString();

            // The new string is saved only if the permission check returns normally. Any exception
            // from the check leaves the stored string unchanged.
            await CheckPermissionsAsync(connectionString);
            connectionService.UpdateConnectionString(connectionString);
        }

        /// <summary>
        /// Only valid for SQL authentication on a non-LocalDB server whose connection string has a
        /// user ID. The server password is changed first, and only then is the stored string
        /// updated to the new password.
        /// </summary>
        public async Task ChangeCurrentPasswordAsync(string password)
        {
            var builder = connectionService.CreateBuilder();
            if (builder.IsLocalDb() || builder.IntegratedSecurity || string.IsNullOrEmpty(builder.UserID))
            {
                throw new BadRequestException();
            }

            // The currently stored password is sent as OLD_PASSWORD, so the stored value must
            // match the server's current password.
            await ChangePasswordAsync(builder.UserID, builder.Password, password);

            builder.Password = password;
            connectionService.UpdateConnectionString(builder.ConnectionString);
        }

        /// <summary>
        /// Runs ALTER LOGIN on master. Both passwords are embedded as string literals with single
        /// quotes doubled, so it's becomes 'it''s'.
        /// </summary>
        public async Task ChangePasswordAsync(string login, string oldPassword, string newPassword)
        {
            using var masterConnection = await connectionService.OpenMasterAsync();

            try
            {
                logger.Info($"SQL: chagning pwd for login {login}");
                var escapedLogin = login?.Replace("]", "]]");
                var escapedNewPassword = newPassword?.Replace("'", "''");
                var escapedOldPassword = oldPassword?.Replace("'", "''");
                var sql = $"ALTER LOGIN [{escapedLogin}] WITH PASSWORD = '{escapedNewPassword}' OLD_PASSWORD = '{escapedOldPassword}'";
                await masterConnection.ExecuteAsync(sql);
                logger.Info($"SQL: changed password for login {login}");
            }
            catch (Exception ex)
            {
                TranslateLoginErrorAndThrow(ex);
            }
        }

        private async Task EnsureWindowsLoginAsync(string? account)
        {
            if (account != null && account.Count(a => a == '\\') == 1)
            {
                // Names containing -- are rejected before any SQL is built from them.
                if (account.Contains("--"))
                {
                    throw new InvalidLoginException();
                }
                try
                {
                    await CreateWindowsLoginAsync(account);
                }
                catch (Exception ex)
                {
                    logger.Info($"Unable to create login for {account}: {ex.Message}");
                    // Only PrincipalExistsException is swallowed, so granting again to an account
                    // that already has a login still succeeds. Every other failure propagates.
                    if (ex is not PrincipalExistsException)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Checks a candidate connection string before it is stored. It opens the string against
        /// the target database and master, then requires sysadmin, db_owner, or all of the listed
        /// database permissions. If none of these holds, it throws ForbiddenException.
        /// </summary>
        private async Task CheckPermissionsAsync(string connectionString)
        {
            using var connection = await connectionService.OpenConnectionStringAsync(connectionString);
            using var masterConnection = await connectionService.OpenConnectionStringAsync(connectionString.CreateMasterConnectionString());

            var user = await GetCurrentUserAsync(connection);
            logger.Info($"Checking SQL permissions for login '{user.LoginName} DB user: {user.DatabaseUserName}'");
            // Falls back to the database user name when the login name is null, for use in log and
            // error text.
            var principalName = user.LoginName ?? user.DatabaseUserName;

            // connect
            await masterConnection.QueryFirstAsync("SELECT 1");

            // Being sysadmin ends the check at once, with no further permission queries.
            var isSysAdmin = await CheckServerRoleMembershipAsync(connection, "sysadmin");
            if (isSysAdmin)
            {
                logger.Info($"User '{principalName}' is sysadmin");
                return;
            }

            // Server-level permissions are logged, but no rule depends on them.
            var serverPermissions = await GetObjectPermissionsAsync(connection, null, "SERVER");
            logger.Info($"SQL server level permissions: {serverPermissions.JoinValues()}");

            // owner account always have these permissions
            var isdbOwner = await CheckRoleMembershipAsync(connection, "db_owner");
            if (!isdbOwner)
            {
                logger.Warn($"User '{principalName}' is NOT dbowner");

                var dbPermissions = await GetObjectPermissionsAsync(connection, connection.Database, "DATABASE");
                logger.Info($"SQL DB {connection.Database} permissions: {dbPermissions.JoinValues()}");

                // Lists the required permissions that were not granted. For example, if only
                // CONNECT and SELECT are held, the other seven names appear in the error.
                var except = new[] { "CREATE TABLE", "CREATE VIEW", "CONNECT", "SELECT", "INSERT", "UPDATE", "DELETE", "EXECUTE", "ALTER" }.Except(dbPermissions);
                if (except != null && except.Any())
                {
                    throw new ForbiddenException(Resources.Errors.Storage_PermissionsMissing.SafeFormat(principalName, connection.Database, except.JoinValues()), ExceptionSource.Storage);
                }
            }
            else
            {
                logger.Info($"User '{principalName}' is dbowner");
            }

            // admin will be needed to create db or at least premissions to read from master
            var masterPermissions = await GetObjectPermissionsAsync(masterConnection, "master", "DATABASE");
            // Master permissions are logged for diagnosis only, and no requirement is enforced on
            // them.
            logger.Info($"SQL master DB permissions: {masterPermissions.JoinValues()}");
        }

        /// <summary>
        /// Returns the login and database user of the connection opened by OpenAsync.
        /// </summary>
        public async Task<StorageSecurityPrincipal?> GetCurrentPrincipalAsync()
        {
            using var connection = await connectionService.OpenAsync();
            return await GetCurrentUserAsync(connection);
        }

        private async Task<StorageSecurityPrincipal?> GetCurrentUserAsync(SqlConnection connection)
        {
            // SUSER_NAME gives the server login and USER_NAME the database user. The row is
            // dynamic, so Login and User are read by their column aliases.
            var result = await connection.QueryFirstAsync("SELECT SUSER_NAME() as 'Login', USER_NAME() as 'User'");
            if (result == null)
            {
                return null;
            }

            return new StorageSecurityPrincipal
            {
                LoginName = result.Login,
                DatabaseUserName = result.User
            };
        }

        private async Task<bool> CheckRoleMembershipAsync(SqlConnection connection, string roleName)
        {
            // Only a result of exactly 1 counts as membership of the database role for the current
            // database user.
            var result = await connection.QueryFirstAsync<int>("SELECT IS_ROLEMEMBER(@roleName, USER_NAME())", new { roleName });
            return result == 1;
        }

        // e.g. sysadmin (for those in master db
        private async Task<bool> CheckServerRoleMembershipAsync(SqlConnection connection, string roleName)
        {
            // Same rule as the database role check, but for the server role of the current login.
            var result = await connection.QueryFirstAsync<int>("SELECT IS_SRVROLEMEMBER(@roleName, SUSER_NAME())", new { roleName });
            return result == 1;
        }

        /// <summary>
        /// Returns the caller's effective permissions on one securable through fn_my_permissions,
        /// sorted by name. It returns an empty array when there are none.
        /// </summary>
        private async Task<IEnumerable<string>> GetObjectPermissionsAsync(SqlConnection connection, string? objectName, string objectClass)
        {
            // :name suffters related to parameters conversion/escaping - it wraps nulls with n'' which is not typed for functions
            var objectNameParam = string.IsNullOrEmpty(objectName) ? "NULL" : $"'{objectName.Replace("'", "''")}'";
            var sql = $"SELECT PERMISSION_NAME FROM SYS.FN_MY_PERMISSIONS({objectNameParam}, '{objectClass?.Replace("'", "''")}')";
            var permissions = await connection.QueryAsync<string>(sql);
            if (permissions != null && permissions.Any())
            {
                // Sorting gives a stable order in the logged lists, and ToArray runs the query
                // result once.
                return permissions.OrderBy(a => a).ToArray();
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Always throws. Syntax errors become InvalidLoginException wrapping the original
        /// exception, and everything else is thrown in translated form. Callers put no code after
        /// this call and rely on it to end the method.
        /// </summary>
        private void TranslateLoginErrorAndThrow(Exception ex)
        {
            var translated = errorTranslator.Translate(ex);
            if (translated is InvalidSyntaxException)
            {
                // does that mean name is bad? or it should be in quotes
                throw new InvalidLoginException(ex);
            }

            throw translated;
        }
    }
}

/*
 * Keeps a thread-safe map from storage name to DataBaseSettings, where a null name is stored under
 * the empty key as the default storage, seeded at construction from the configured options. The
 * Open methods look up a connection string, optionally convert it to a master connection or change
 * its timeout, and return an opened SqlConnection that the caller disposes. SetAppName stamps an
 * application name into every connection string already registered and into any registered later.
 * Settings can be written out through the injected persistence service.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class DatabaseConnectionService : IDatabaseConnectionService
    {
        private readonly ILog logger;
        /// <summary>
        /// Keyed by storage name, with the empty string as the key for the default storage.
        /// </summary>
        private readonly ConcurrentDictionary<string, DataBaseSettings> options;
        private readonly IPersistentSettings persistentSettings;
        /// <summary>
        /// Stays null until SetAppName is called; while null, registered connection strings are
        /// left as given.
        /// </summary>
        private string? appName = null;
        public DatabaseConnectionService(IPersistentSettings persistentSettings, IOptions<DataBaseSettings> options, ILog logger)
        {
            this.logger = logger;
            this.options = new ConcurrentDictionary<string, DataBaseSettings>();
            this.persistentSettings = persistentSettings;
            // Registers the configured settings as the default storage under the empty key.
            RegisterStorage(null, options.Value);
        }

        public SqlConnection Open(string? storage = null, int? timeout = null)
        {
            var connection = CreateConnection(storage, timeout: timeout);
            connection.Open();
            return connection;
        }
        public async Task<SqlConnection> OpenAsync(string? storage = null, int? timeout = null)
        {
            SqlConnection connection = CreateConnection(storage, timeout: timeout);
            await connection.OpenAsync();
            return connection;
        }

        public async Task<SqlConnection> OpenMasterAsync(string? storage = null, int? timeout = null)
        {
            var connection = CreateConnection(storage, true, timeout);
            await connection.OpenAsync();
            return connection;
        }
        /// <summary>
        /// Uses the given connection string as is, without any registered settings, master
        /// conversion or timeout change.
        /// </summary>
        public async Task<SqlConnection> OpenConnectionStringAsync(string connectString)
        {
            var connection = NewConnection(connectString);
            await connection.OpenAsync();
            return connection;
        }
        /// <summary>
        /// An unknown storage yields a new empty DataBaseSettings that is not added to the map, so
        /// changes made to it are not kept here.
        /// </summary>
        public DataBaseSettings GetSettings(string? storage = null)
        {
            options.TryGetValue(storage ?? string.Empty, out var settings);
            return settings ?? new DataBaseSettings();
        }

        /// <summary>
        /// Rewrites each registered settings object in place; the values are copied to an array
        /// before the loop.
        /// </summary>
        public void SetAppName(string appName) { 
            this.appName = appName;
            foreach (var item in options.Values.ToArray()) {
                SetAppName(item);
            }
        }
        /// <summary>
        /// Replaces any settings already registered under the same name, and mutates the passed
        /// object's connection string when an app name is set.
        /// </summary>
        public void RegisterStorage(string? storage, DataBaseSettings settings)
        {
            SetAppName(settings);
            options[storage ?? string.Empty] = settings;
        }

        public SqlConnectionStringBuilder CreateBuilder(string? storage = null)
        {
            return CreateStorageBuilder(storage);
        }

        public bool IsLocalDB(string? storage = null)
        {
            return CreateStorageBuilder(storage).IsLocalDb();
        }
        public string? GetDataSourceName(string? storage = null) => CreateStorageBuilder(storage).DataSource;
        /// <summary>
        /// A malformed connection string makes the builder throw; that is logged as a warning and
        /// null is returned.
        /// </summary>
        public DatabaseConnectionInfo? GetConnectionInfo(string? storage = null)
        {
            try
            {
                var connection = GetSettings(storage);
                var result = new DatabaseConnectionInfo
                {
                    Settings = connection,
                    ConnectionBuilder = CreateBuilder(connection)
                };
                return result;
            }
            catch (Exception ex) { 
                logger.Warn("Failed to retrieve connection info: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Changes the default storage's settings object in place and persists it.
        /// </summary>
        public void UpdateConnectionString(string connectionString)
        {
            var options = GetSettings();
            if (options is not null)
            {
                options.ConnectionString = connectionString;
                persistentSettings.Save(options);
            }
        }
        public void PersistSettings(DataBaseSettings settings) { 
            persistentSettings.Save(settings);
        }
        /// <summary>
        /// Round-trips the connection string through the builder, so the stored string is rewritten
        /// in the builder's own format with the ApplicationName set.
        /// </summary>
        private void SetAppName(DataBaseSettings settings) {
            if (appName != null) {
                var builder = CreateBuilder(settings);
                builder.ApplicationName = appName;
                settings.ConnectionString = builder.ConnectionString;
            }
        }
        private SqlConnectionStringBuilder CreateStorageBuilder(string? storage = null)
        {
            var settings = GetSettings(storage);
            return CreateBuilder(settings);
        }
        private SqlConnectionStringBuilder CreateBuilder(DataBaseSettings settings)
        {
            return new SqlConnectionStringBuilder(settings.ConnectionString);
        }
        private SqlConnection CreateConnection(string? storage, bool master = false, int? timeout = null)
        {
            // The master conversion is applied before the timeout change, and both are skipped for
            // a null connection string via the null-conditional calls.
            var connectionString = GetSettings(storage).ConnectionString;
            if (master) { 
                connectionString = connectionString?.CreateMasterConnectionString();
            }
            if(timeout != null) {
                connectionString = connectionString?.UpdateConnectionStringTimeout( timeout.Value);
            }
            return NewConnection(connectionString);
        }
        private SqlConnection NewConnection(string? connectionString) { 
            return new SqlConnection(connectionString);
        }
    }

}

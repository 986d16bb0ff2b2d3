using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using log4net.Core;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Transactions;
using Cyverex.ServiceManager.Storage.Extensions;
using System.Linq;

namespace Cyverex.ServiceManager.Storage.SQL {
    /// <summary>
    /// SQL connection factory implementation
    /// </summary>
    public class ConnectionService:IConnectionService {
        private readonly ILog logger;
        private readonly ConcurrentDictionary<string, DataBaseSettings> options;
        private string appName;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionService(IOptions<DataBaseSettings> options, log4net.ILog logger) {
            this.logger = logger;
            this.options = new ConcurrentDictionary<string, DataBaseSettings>();
            this.RegisterStorage(null, options.Value);
        }

        /// <summary>
        /// Open a connection to an storage
        /// </summary>
        /// <param name="timeout">An optional timeout in seconds, can read value from storage setting</param>
        public SqlConnection Open(string storage = null, int? timeout = null) {
            var connection = CreateConnection(storage, false, timeout);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Open a connection to the server
        /// </summary>
        /// <param name="timeout">An optional timeout in seconds, can read value from storage setting</param>
        public async Task<SqlConnection> OpenAsync(string storage = null, int? timeout = null) {
            var connection = CreateConnection(storage, false, timeout);
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// Open the master catalog on the storage
        /// </summary>
        /// <param name="timeout">An optional timeout in seconds, can read value from storage setting</param>
        public async Task<SqlConnection> OpenMasterAsync(string storage = null, int? timeout = null) {
            var connection = CreateConnection(storage, true, timeout);
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// Open a connection using the specified connection string
        /// </summary>
        public async Task<SqlConnection> OpenConnectionStringAsync(string connectString) {
            var connection = new SqlConnection(connectString);
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// Get the settings directly from the options
        /// </summary>
        public DataBaseSettings GetSettings(string storage = null) {
            this.options.TryGetValue(storage ?? string.Empty, out DataBaseSettings result);
            return result ?? new DataBaseSettings();
        }

        /// <summary>
        /// Set the application name
        /// </summary>
        public void SetAppName(string appName) {
            this.appName = appName;
            foreach (var settings in this.options.Values.ToArray()) {
                SetAppName(settings);
            }
        }

        /// <summary>
        /// Register a storage
        /// </summary>
        public void RegisterStorage(string storage, DataBaseSettings settings) {
            this.SetAppName(settings);
            this.options[storage ?? string.Empty] = settings;
        }

        /// <summary>
        /// Create a SqlConnectionStringBuilder instance with given storage settings
        /// </summary>
        public SqlConnectionStringBuilder CreateBuilder(string storage = null) {
            return new SqlConnectionStringBuilder(this.GetSettings(storage).ConnectionString);
        }

        public bool IsLocalDB(string storage = null) {
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(this.GetSettings(storage).ConnectionString);
            return connectionBuilder.IsLocalDb();
        }

        public string GetDataSourceName(string storage = null) {
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(this.GetSettings(storage).ConnectionString);
            return connectionBuilder.DataSource;
        }

        /// <summary>
        /// Set the application name for the connection
        /// </summary>
        private void SetAppName(DataBaseSettings settings) {
            if (this.appName != null) {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(settings.ConnectionString);
                builder.ApplicationName = this.appName;
                settings.ConnectionString = builder.ConnectionString;
            }
        }

        /// <summary>
        /// Create a new connection instance
        /// </summary>
        /// <param name="timeout">Sets the connection timeout setting, timespan in seconds (0 - unlimited)</param>
        private SqlConnection CreateConnection(string storage, bool master = false, int? timeout = null) {
            string connectString = this.GetSettings(storage).ConnectionString;
            if (master) {
                var builder = new SqlConnectionStringBuilder(connectString);
                builder.InitialCatalog = "master";
                builder.Remove("AttachDBFilename");
                connectString = builder.ConnectionString;
            }
            if(timeout is int ts && ts > 0) {
                var builder = new SqlConnectionStringBuilder(connectString) {
                    ConnectTimeout = (int)timeout
                };
                connectString = builder.ConnectionString;
            }
            return new SqlConnection(connectString);
        }
    }
}

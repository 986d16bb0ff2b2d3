using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a database connection information.
    /// </summary>
    /// <seealso cref="object"/>
    public class DatabaseConnectionInfo
    {
        /// <summary>
        /// Gets or sets the database settings.
        /// </summary>
        /// <value>The database settings.</value>
        public DataBaseSettings Settings { get; set; }

        /// <summary>
        /// Gets or sets the connection builder.
        /// </summary>
        /// <value>The connection builder.</value>
        public SqlConnectionStringBuilder ConnectionBuilder { get; set; }
    }
}

/*
 * Inspects and rewrites SQL Server connection strings. Each rewrite parses the string into a new
 * builder and returns its text, so the caller's string or builder is never changed. A null input
 * comes back as null.
 */
using Microsoft.Data.SqlClient;
using System.Linq;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    internal static class ConnectionBuilderExtentions
    {
        internal static bool IsLocalDb(this SqlConnectionStringBuilder connectionBuilder)
        {
            if (string.IsNullOrEmpty(connectionBuilder.DataSource))
            {
                return false;
            }

            // For example, "(localdb)\MSSQLLocalDB" splits into two parts whose first part
            // matches, so it gives true; a bare "(localdb)" has only one part and gives false.
            var parts = connectionBuilder.DataSource.Split(@"\");

            return parts.Length > 1 
                && parts.First().Equals("(LocalDb)", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetMaskedString(this SqlConnectionStringBuilder connectionBuilder)
        {
            // When the builder is null or its Password is null, the string is returned as is,
            // without masking.
            if (connectionBuilder == null || connectionBuilder.Password == null)
            {
                return connectionBuilder?.ConnectionString;
            }

            // The copy is rebuilt from the connection string, and only its password is replaced by
            // "***", which keeps the original builder usable for connecting.
            var clone = new SqlConnectionStringBuilder(connectionBuilder.ConnectionString)
            {
                Password = "***"
            };

            return clone.ConnectionString;
        }

        internal static string GetMaskedString(this string connectionString)
        {
            if (connectionString == null)
            {
                return connectionString;
            }

            return new SqlConnectionStringBuilder(connectionString).GetMaskedString();
        }

        internal static string CreateMasterConnectionString(this string connectionString)
        {
            if (connectionString == null)
            {
                return connectionString;
            }

            // The copy points at the server's master database, and AttachDBFilename is removed so
            // that no database file is attached when connecting.
            var clone = new SqlConnectionStringBuilder(connectionString)
            {
                InitialCatalog = "master"
            };

            clone.Remove("AttachDBFilename");

            return clone.ConnectionString;
        }

        internal static string UpdateConnectionStringTimeout(this string connectionString, int timeout)
        {
            // A timeout of zero or less leaves the string unchanged, so the existing connect
            // timeout stays.
            if(connectionString == null || timeout <= 0)
            {
                return connectionString;
            }

            var clone = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = timeout
            };

            return clone.ConnectionString;
        }
    }
}

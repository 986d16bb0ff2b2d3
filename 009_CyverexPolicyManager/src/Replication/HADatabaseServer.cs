using System;
using System.Data.SqlClient;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.Replication
{
    /// <summary>
    /// The high-availability wizard's database server (HighAvailabilitySettings): the connection its settings give,
    /// and the test the wizard runs before and after an operation (the server answers, its version, which of the two
    /// databases exist).
    /// </summary>
    internal static class HADatabaseServer
    {
        /// <summary>The connection string to one database of the server (master for the server itself).</summary>
        internal static string GetConnectionString(HighAvailabilitySettings settings, string database)
        {
            var builder = new SqlConnectionStringBuilder(settings.AdditionalConnectionString ?? string.Empty)
            {
                DataSource = settings.ServerName,
                InitialCatalog = database,
                TrustServerCertificate = settings.TrustServerCert,
                Encrypt = string.Equals(settings.Encrypt, "Mandatory", StringComparison.OrdinalIgnoreCase) || string.Equals(settings.Encrypt, "Strict", StringComparison.OrdinalIgnoreCase)
            };

            switch (settings.AuthType)
            {
                case DatabaseAuthType.Windows:
                    builder.IntegratedSecurity = true;
                    break;
                case DatabaseAuthType.PasswordlessAzureSql:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                    break;
                default:
                    if (settings.AuthType == DatabaseAuthType.MicrosoftEntraPassword)
                        builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                    builder.UserID = settings.Username;
                    // the console sends the password encrypted, or the mask when the user left it unchanged
                    builder.Password = string.IsNullOrEmpty(settings.Password) || settings.Password == DiffieHellman.Mask ? string.Empty : DiffieHellman.DcDiffieHellman(settings.Password);
                    break;
            }
            return builder.ConnectionString;
        }

        /// <summary>Connects to the server; a failure comes back as the result's error, not as an exception.</summary>
        internal static TestDbConnectionResult Test(HighAvailabilitySettings settings)
        {
            var result = new TestDbConnectionResult();
            try
            {
                using (var connection = new SqlConnection(GetConnectionString(settings, "master")))
                {
                    connection.Open();
                    using (var cmd = new SqlCommand("SELECT @@VERSION", connection))
                    {
                        result.SqlVersion = cmd.ExecuteScalar() as string;
                    }
                    if (DatabaseExists(connection, settings.GetDbName(HADatabaseType.ConfigurationDb)))
                        result.Flags |= DbTestFlagsEnum.DbCreated;
                    if (DatabaseExists(connection, settings.GetDbName(HADatabaseType.MHDb)))
                        result.Flags |= DbTestFlagsEnum.DbMHCreated;
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "HADatabaseServer.Test: {0}", settings?.ServerName);
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        private static bool DatabaseExists(SqlConnection connection, string name)
        {
            using (var cmd = new SqlCommand("SELECT DB_ID(@name)", connection))
            {
                cmd.Parameters.AddWithValue("@name", name);
                var id = cmd.ExecuteScalar();
                return id != null && id != DBNull.Value;
            }
        }
    }
}

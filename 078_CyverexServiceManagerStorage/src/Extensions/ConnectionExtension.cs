/*
 * Adds an extension on SqlConnection that reads descriptive properties of the connected SQL Server
 * instance in a single query. Dapper maps the one result row onto DatabaseServerInfo.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    /// <summary>
    /// Extends Microsoft.Data.SqlClient.SqlConnection object.
    /// </summary>
    public static class ConnectionExtension
    {
        /// <summary>
        /// Gets the database server information.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns>The database server information.</returns>
        public static async Task<DatabaseServerInfo> GetServerInfoAsync(this SqlConnection connection)
        {
            // Each SERVERPROPERTY value is aliased so Dapper can bind it by name to the matching
            // DatabaseServerInfo member. The SELECT has no FROM clause, so it yields exactly one
            // row.
            var sql = @"SELECT
                SERVERPROPERTY('MachineName') AS ComputerName,
                SERVERPROPERTY('ServerName') AS InstanceName,  
                SERVERPROPERTY('ProductVersion') AS ProductVersion,  
                SERVERPROPERTY('ProductLevel') AS ProductLevel,
                SERVERPROPERTY('Edition') AS Edition,
                SERVERPROPERTY('EngineEdition') as EngineEdition,
                SERVERPROPERTY('EditionID') as EditionID,
                SERVERPROPERTY('InstanceDefaultDataPath') as InstanceDefaultDataPath,
                SERVERPROPERTY('IsLocalDB') as IsLocalDB";
                
            // A commandTimeout of 0 means no timeout in ADO.NET, so the call waits as long as the
            // server takes.
            return await connection.QueryFirstAsync<DatabaseServerInfo>(sql, commandTimeout: 0);
        }
    }
}

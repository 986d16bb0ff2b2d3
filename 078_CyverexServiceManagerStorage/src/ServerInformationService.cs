/*
 * Reads SQL Server instance details, checks whether a named database exists, and classifies an
 * Azure SQL database's service tier, all through Dapper queries on connections the caller
 * supplies. Each public method catches any exception, logs a warning and returns null or false
 * instead of throwing. The tier method gets a DTU limit from master's pool stats when the database
 * is in an elastic pool, or from the database's own resource stats otherwise. It then uses that
 * limit to finish the display name and the supported flag.
 */
using log4net;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Storage
{
    public class ServerInformationService : IServerInformationService
    {
        private readonly ILog logger;

        public ServerInformationService(ILog logger)
        {
            this.logger = logger;
        }
        
        public DatabaseServerInfo? GetServerInfo(IDbConnection connection)
        {           
            try
            {
                // Each SERVERPROPERTY column is aliased to a DatabaseServerInfo property name so
                // Dapper can map it by name.
                var sql = @"SELECT
                    SERVERPROPERTY('MachineName') AS ComputerName,
                    SERVERPROPERTY('ServerName') AS InstanceName,  
                    SERVERPROPERTY('ProductVersion') AS ProductVersion,  
                    SERVERPROPERTY('ProductLevel') AS ProductLevel,
                    SERVERPROPERTY('Edition') AS Edition,
                    SERVERPROPERTY('EngineEdition') as EngineEdition,
                    SERVERPROPERTY('EditionID') as EditionID,
                    SERVERPROPERTY('InstanceDefaultDataPath') as InstanceDefaultDataPath,
                    SERVERPROPERTY('IsLocalDB') as IsLocalDB,
                    @@VERSION as FullVersionText";
                // A commandTimeout of 0 removes the time limit, and NoCache stops Dapper from
                // caching this query's metadata. QueryFirst throws when no row comes back, which
                // ends in the catch and a null result.
                var result = connection.QueryFirst<DatabaseServerInfo>(new CommandDefinition(sql, commandTimeout: 0, flags: CommandFlags.NoCache));
                if (result?.FullVersionText != null)
                {
                    // @@VERSION spans several lines and only the first is kept, trimmed. The short
                    // text is what precedes the first '(', e.g. a first line "Name Edition (RTM) -
                    // build" gives "Name Edition".
                    var components = result?.FullVersionText.Split("\n");
                    if (components != null && components.Any())
                    {
                       result!.FullVersionText = components.First().Trim();
                        result.ShortVersionText = result.FullVersionText.Split('(').FirstOrDefault()!.Trim();
                    }
                }
                logger.Info($"Server info retrieved: {result}");
                return result!;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve server info: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true when sys.databases has a row with the given name, which is passed as a
        /// query parameter. A failure is logged and reported as false, so false does not tell
        /// absence apart from an error.
        /// </summary>
        public async Task<bool> IsDatabasePresentAsync(IDbConnection connection, string database)
        {            
            try
            {
                return (await connection.QueryAsync("SELECT 1 FROM SYS.DATABASES WHERE NAME = @database", new { database }, commandTimeout: 0)).Any();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to check DB presence: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// dbConnection is used for the database's service objective and its own DTU stats, and
        /// masterConnection only for elastic pool stats. The row is returned untouched when service
        /// is null, and null is returned when the first query throws, including when it finds no
        /// row.
        /// </summary>
        public async Task<azureDatabaseTier?> GetAzureTierAsync(IDbConnection dbConnection, IDbConnection masterConnection)
        {
            
            try
            {
                var sql = "SELECT ds.edition AS service, ds.service_objective AS pricing, ds.elastic_pool_name as poolName FROM sys.database_service_objectives ds";
                var result = await dbConnection.QueryFirstAsync<azureDatabaseTier>(new CommandDefinition(sql, commandTimeout: 0, flags: CommandFlags.NoCache));
                if (result?.service != null)
                {   
                    logger.Info($"Azure tier retrieved: {result.service} {result.pricing} Pool: {result.poolName}");
                    // The DTU stays 0 when a lookup finds nothing or fails, since both helpers
                    // swallow their errors and return 0.
                    int? dtu = 0;
                    if (!result.poolName.IsEmpty())
                    {
                        dtu = await GetAzurePoolDtuAsync(masterConnection, result.poolName);
                    }
                    else 
                    {
                        dtu = await GetAzureDatabaseDtuAsync(dbConnection);
                    }
                    // Every tier starts as supported. Basic is switched off at once, and the
                    // Standard S0–S2 check and the DTU check below can also switch it off.
                    result.isSupported = true;
                    if (result.service.Is("Basic"))
                    {
                        // A Basic database in an elastic pool is shown as "Elastic Basic",
                        // otherwise simply as "Basic".
                        result.displayName = result.pricing.Is("ElasticPool") ? "Elastic Basic" : result.service;
                        result.isSupported = false;
                    }
                    else 
                    if (result.service.Is("Standard") || result.service.Is("Premium"))
                    {
                        if (result.pricing.Is("ElasticPool"))
                          result.displayName = $"Elastic {result.service}";
                        else 
                        {
                            // For example, service Standard with pricing S3 displays "Standard
                            // S3".
                            result.displayName = $"{result.service} {result.pricing}";
                            if (result.service.Is("Standard"))
                            {
                                // Only S0, S1 and S2 are marked unsupported here. Any other
                                // Standard objective stays supported unless the DTU check turns it
                                // off.
                                result.isSupported = !new string[] { "S0", "S1", "S2" }.Any(a => a.Is(result.pricing));
                            }
                        }
                    }
                    else
                    if (result.service.Is("GeneralPurpose"))
                    {
                        if (result.pricing.Is("ElasticPool"))
                            result.displayName = "Elastic General Purpose";
                        else 
                            result.displayName = $"General Purpose: {result.pricing}";
                    }  
                    else 
                    if (result.service.Is("BusinessCritical"))
                        result.displayName = $"Business Critical: {result.pricing}";
                    else 
                    if (result.service.Is(result.pricing))
                        result.displayName = result.service;
                    else 
                        result.displayName = $"{result.service} {result.pricing}";
                    
                    // A positive DTU is appended, as eDTUs for a pooled database and as DTUs for a
                    // single one, e.g. "Standard S3 100 DTUs". A supported tier under 100 becomes
                    // unsupported, so an elastic Standard pool of 50 eDTUs is marked unsupported.
                    if (dtu > 0)
                    {
                        result.dtu = dtu;
                        if (result.poolName.IsEmpty())
                            result.displayName += $" {dtu} DTUs";
                        else 
                            result.displayName += $" {dtu} eDTUs";
                        if (result.isSupported && dtu < 100)    
                            result.isSupported = false;
                    }                    
                    logger.Info($"Azure tier: {result.displayName} DTU: {dtu} Supported: {result.isSupported}");
                }
                return result;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve Azure tier", ex);
            }
            return null;
        }

        /// <summary>
        /// Takes the newest DTU limit recorded for the named pool in master. An empty name, no row,
        /// a non-positive value or a failure all give 0.
        /// </summary>
        private async Task<int?> GetAzurePoolDtuAsync(IDbConnection masterConnection, string poolName)
        {
            var dtu = 0;

            try
            {
                if (!poolName.IsEmpty())
                {
                    var sql = "SELECT top(1) elastic_pool_dtu_limit as DtuLimit FROM sys.elastic_pool_resource_stats WHERE elastic_pool_name = @poolName ORDER BY end_time DESC";
                    var result = await masterConnection.QueryFirstAsync<long?>(new CommandDefinition(sql, new { poolName }, commandTimeout: 0, flags: CommandFlags.NoCache));
                    if (result > 0)
                        dtu = (int)result!;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve Azure DB Pool DTU limit", ex);
            }
            return dtu;
        }


        /// <summary>
        /// Takes the latest dtu_limit from the database's own resource stats. No row, a null or
        /// zero limit, or an error all give 0.
        /// </summary>
        private async Task<int?> GetAzureDatabaseDtuAsync(IDbConnection dbConnection)
        {
            var dtu = 0;

            try
            {
                var sql = "SELECT TOP(1) dtu_limit FROM sys.dm_db_resource_stats ORDER BY end_time desc";
                var result = await dbConnection.QueryFirstAsync<long?>(new CommandDefinition(sql, commandTimeout: 0, flags: CommandFlags.NoCache));
                if (result > 0)
                    dtu = (int)result!;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve Azure DB DTU limit", ex);
            }
            return dtu;
        }
    }
}

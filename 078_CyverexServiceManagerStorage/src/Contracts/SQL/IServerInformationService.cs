/*
 * Contract for querying the server over given connections: server info, the Azure tier read from
 * the database and master connections, and whether a database exists.
 */
using System.Data;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IServerInformationService
{
    DatabaseServerInfo GetServerInfo(IDbConnection connection);

    Task<azureDatabaseTier> GetAzureTierAsync(IDbConnection dbConnection, IDbConnection masterConnection);

    Task<bool> IsDatabasePresentAsync(IDbConnection connection, string database);
}

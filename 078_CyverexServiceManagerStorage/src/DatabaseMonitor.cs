/*
 * Lists and kills the SQL Server sessions that belong to this application, matched by the program
 * name in databaseMetadata.AppName. Listing runs one query over sys.sysprocesses and maps each
 * SessionInfo row to a databaseSessionInfo with Convert. Closing sends KILL through a command
 * request, either for one id or, in a server-side cursor, for every sleeping session. Each query
 * targets "Sessions" and leaves out the caller's own session through @@spid.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Storage;
public class DatabaseMonitor(IDatabaseCommands commands, IDatabaseMetadata databaseMetadata, log4net.ILog logger) : IDatabaseMonitor
{
    /// <summary>
    /// Sessions with ids at or below this value are left out of listing and of bulk closing.
    /// </summary>
    const int sysMaxId = 50;
    readonly log4net.ILog logger = logger;
    readonly IDatabaseCommands commands = commands;
    readonly IDatabaseMetadata databaseMetadata = databaseMetadata;

    public async Task<IEnumerable<databaseSessionInfo>> GetSessionsAsync()
    {
        return (await GetNativeSessionsAsync()).Select(a => a.Convert()).ToArray();
    }
    public async Task<databaseSessionInfo?> GetSessionAsync(int id)
    {
        // Passing the id switches the query filter to an exact spid match; an unknown session
        // yields null.
        return (await GetNativeSessionsAsync(id)).FirstOrDefault()?.Convert();
    }
    public async Task CloseSessionAsync(short sessionId)
    {
        // KILL runs inside EXEC with the number formatted into the statement text; nothing is read
        // back.
        await commands.CreateCommandRequest()
                      .ExecuteAsync($"EXEC('KILL {sessionId}')",
                                    timeout: null, targetName: "Sessions");
    }
    public async Task CloseSleepingSessionsAsync()
    {
        logger.Warn("Closing sleeping sessions");

        var stateName = "sleeping";
        // Zero seconds makes the DATEDIFF condition hold for every sleeping session, whatever its
        // last batch time.
        var timeSpan = 0;

        // The cursor kills each matching spid and records its id in @Output, which the batch
        // returns, so the query result is the list of closed ids; single quotes in AppName are
        // doubled to keep it inside the literal.
        var sql = $"""
            DECLARE @nextspid INT
            DECLARE @Output TABLE (id int)
            DECLARE currentSpid CURSOR FAST_FORWARD FOR
            SELECT SPID FROM sys.sysprocesses (NOLOCK)
            WHERE spid > {sysMaxId} AND status='{stateName}' AND DATEDIFF(SECOND,last_batch,GETDATE())>={timeSpan} AND spid<>@@spid AND program_name = '{databaseMetadata.AppName?.Replace("'", "''")}'
            OPEN currentSpid
            FETCH NEXT FROM currentSpid INTO @nextspid
            WHILE (@@FETCH_STATUS=0)
            BEGIN EXEC('KILL '+@nextspid)
            INSERT INTO @Output VALUES(@nextspid) FETCH NEXT FROM currentSpid INTO @nextspid END
            CLOSE currentSpid
            DEALLOCATE currentSpid
            SELECT * FROM @Output
            """;

        var result = await commands.CreateQueryRequest()
                                  .QueryAsync<int>(new(sql, "Sessions"));
        
        if (result is not null && result.Any())
        {
            logger.Warn("Closed sessions: " + string.Join(", ", result));
        }
    }
    async Task<IEnumerable<SessionInfo>> GetNativeSessionsAsync(int id = 0)
    {
        // Id 0 means every session above sysMaxId; any other value selects that spid, e.g. id 57
        // gives "sp.spid = 57".
        var filter = id == 0 ? $"sp.spid > {sysMaxId}" : $"sp.spid = {id}";

        // CROSS APPLY keeps only sessions for which dm_exec_sql_text returns a row, so each listed
        // session carries its CommandText; rows come highest id first.
        var sql = $"""
                   SELECT sp.spid as Id, sp.status as Status, sp.hostprocess as Process, sp.hostname as Host, sp.loginame as LoginName, sp.cpu, sp.physical_io as PhysicalIo, sp.blocked, DB_NAME(sp.dbid) AS DatabaseName, sp.cmd as Command, sp.program_name as ProgramName, sp.uid, sp.memusage, sp.waitresource, sp.waittype, sp.lastwaittype, sp.login_time as LoginTime, sp.last_batch as LastBatch, sp.open_tran as OpenTransactions, sp.nt_domain as NtDomain, sp.nt_username as NtUserName, sp.net_address as NetAddress, sp.net_library as NetLibrary, sp.request_Id as RequestId, handle.text as CommandText
                      FROM sys.sysprocesses sp
                           CROSS APPLY sys.dm_exec_sql_text(sp.sql_handle) AS handle
                      WHERE {filter} and sp.program_name = '{databaseMetadata.AppName?.Replace("'", "''")}' and sp.spid<>@@spid 
                      ORDER BY Id DESC
                   """;

        return await commands.CreateQueryRequest()
                             .QueryAsync<SessionInfo>(new(sql, "Sessions"));
    }
}

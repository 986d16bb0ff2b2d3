using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Storage.Contracts.Models;

/// <summary>
///     Contains information about a user session in the database.
/// </summary>
public class SessionInfo
{
    /// <summary>
    ///     The id of the SQL Server process associated with the session.
    /// </summary>
    [JsonPropertyName("session_id")]
    public short Id { get; set; }

    /// <summary>
    ///     The Windows thread id associated with the session.
    /// </summary>
    [JsonPropertyName("kpid")]
    public short Kpid { get; set; }

    /// <summary>
    ///     The id of the process that is blocking this session, if any.
    /// </summary>
    [JsonPropertyName("blocked")]
    public short Blocked { get; set; }

    /// <summary>
    ///     The last known wait type of the user.
    /// </summary>
    [JsonPropertyName("last_wait_type")]
    public string LastWaitType { get; set; } = null!;

    /// <summary>
    ///     The name of the database the session is using currently.
    /// </summary>
    [JsonPropertyName("db_name")]
    public string DatabaseName { get; set; } = null!;

    /// <summary>
    ///     The user id of the SQL Server process associated with the session.
    /// </summary>
    [JsonPropertyName("uid")]
    public short Uid { get; set; }

    /// <summary>
    ///     The CPU time spent by the session.
    /// </summary>
    [JsonPropertyName("cpu")]
    public int Cpu { get; set; }

    /// <summary>
    ///     The physical io spent by the session.
    /// </summary>
    [JsonPropertyName("physical_io")]
    public int PhysicalIo { get; set; }

    /// <summary>
    ///     The memory usage of the session.
    /// </summary>
    [JsonPropertyName("memusage")]
    public int MemUsage { get; set; }

    /// <summary>
    ///     Date and time of the login.
    /// </summary>
    [JsonPropertyName("login_time")]
    public DateTime LoginTime { get; set; }

    /// <summary>
    ///     Last know batch of the session.
    /// </summary>
    [JsonPropertyName("last_batch")]
    public DateTime LastBatch { get; set; }

    /// <summary>
    ///     ECID associated with the session.
    /// </summary>
    [JsonPropertyName("ecid")]
    public short Ecid { get; set; }

    /// <summary>
    ///     Number of open transactions.
    /// </summary>
    [JsonPropertyName("open_tran")]
    public short OpenTransactions { get; set; }

    /// <summary>
    ///     Status of the session.<br />
    ///     Possible values:<br />
    ///     <c>Dormant</c><br />
    ///     <c>Sleeping</c><br />
    ///     <c>Retired</c><br />
    ///     <c>Background</c><br />
    ///     <c>Suspended</c><br />
    ///     <c>Recovering</c><br />
    ///     <c>RollingBack</c><br />
    ///     <c>RollbackPending</c><br />
    ///     <c>Runnable</c><br />
    ///     <c>Running</c>
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = null!;

    /// <summary>
    ///     Name of the server.
    /// </summary>
    [JsonPropertyName("hostname")]
    public string Host { get; set; } = null!;

    /// <summary>
    ///     Name of the program.
    /// </summary>
    [JsonPropertyName("program_name")]
    public string ProgramName { get; set; } = null!;

    /// <summary>
    ///     Client process identifier
    /// </summary>
    [JsonPropertyName("hostprocess")]
    public string Process { get; set; } = null!;

    /// <summary>
    ///     User domain.
    /// </summary>
    [JsonPropertyName("nt_domain")]
    public string NtDomain { get; set; } = null!;

    /// <summary>
    ///     User name.
    /// </summary>
    [JsonPropertyName("nt_username")]
    public string NtUserName { get; set; } = null!;

    /// <summary>
    ///     Network address.
    /// </summary>
    [JsonPropertyName("net_address")]
    public string NetAddress { get; set; } = null!;

    /// <summary>
    ///     Network library.
    /// </summary>
    [JsonPropertyName("net_library")]
    public string NetLibrary { get; set; } = null!;

    /// <summary>
    ///     The login name of the client.
    /// </summary>
    [JsonPropertyName("loginame")]
    public string LoginName { get; set; } = null!;

    /// <summary>
    ///     Gets a string representing the current command being executed by the session.
    /// </summary>
    [JsonPropertyName("cmd")]
    public string Command { get; set; } = null!;

    /// <summary>
    ///     Latest command executed
    /// </summary>
    [JsonPropertyName("cmd_text")]
    public string? CommandText { get; set; } = null!;

    /// <summary>
    ///     Identifier of batch executing.
    /// </summary>
    [JsonPropertyName("request_id")]
    public int RequestId { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // A short form for logs that shows only the fields useful for spotting blocking.
        return $"Id: {Id} Blocked: {Blocked} Status: {Status} Program: {ProgramName} LastBatch: {LastBatch}";
    }
}

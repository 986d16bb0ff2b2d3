/*
 * Contract for fetching Active Directory metadata and machine info asynchronously. The context and
 * cancellation token are set as properties before calling, and omitted credentials default to
 * null.
 */
namespace Cyverex.Agent.Backup.Contracts;

using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Common.Contracts;

public interface IADMetadataService
{
    Task<ADMetadata> GetActiveDirectoryMetadataAsync();
    Task<ADMetadata> GetActiveDirectoryMetadataAsync(string account, string password);
    Task<ActiveDirectoryInfo> GetActiveDirectoryInfoAsync(string account = default, string password = default);
    Task<MachineInfo> GetMachineInfoAsync();
    IOperationContext OperationContext { get; set; }
    CancellationToken CancellationToken { get; set; }
}

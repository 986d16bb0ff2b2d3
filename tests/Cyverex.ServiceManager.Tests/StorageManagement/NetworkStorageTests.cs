using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.StorageManagement;

/// <summary>
/// A network share of storage management: NetworkStorageService checks the share again when a storage's
/// credential or path changes, and refuses a folder whose metadata file names another storage.
/// </summary>
public class NetworkStorageTests
{
    private const string StorageId = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

    /// <summary>The storage's new credential, checked against a share whose metadata file names the given storage.</summary>
    private static Task ChangeCredentialAsync(string metadataStorageId)
    {
        var stored = new networkStorage { name = "DC backups", path = @"\\backup01\dc" };
        var requests = FakeOf<IRequestService>.Create((m, a) => m.Name switch
        {
            nameof(IRequestService.SearchAllAsync) => Task.FromResult(new List<passwordCredential>()),
            nameof(IRequestService.TryGetAsync) when m.ReturnType == typeof(Task<networkStorage>) => Task.FromResult(stored),
            _ => null
        });
        var share = FakeOf<IStorageClient>.Create((m, a) => m.Name == nameof(IStorageClient.ReadTextFileAsync) ? Task.FromResult("{}") : null);
        var json = FakeOf<IJsonSerializer>.Create((m, a) => m.Name == nameof(IJsonSerializer.Deserialize)
            ? new storageMetadata { id = metadataStorageId, name = "DC backups" }
            : null);
        var service = new NetworkStorageService(LogManager.GetLogger(typeof(NetworkStorageTests)), null!, null!, json, requests, null!, null!,
            FakeOf<IFactory<IStorageClient>>.Create((m, a) => share), null!);

        var path = FakeOf<IRequestPath>.Create((m, a) => m.Name switch
        {
            "get_LastKey" => StorageId,
            "get_TargetType" => TargetType.Entity,
            _ => null
        });
        var change = new GraphObject();
        change.Set(nameof(networkStorage.credential), new passwordCredential { name = @"CORP\backup", password = "N3w-pass" });
        return service.PreModifyAsync(new UpdateEntityRequest(path, change, true));
    }

    [Fact]
    public async Task ANewCredential_IsTakenOnTheStoragesOwnShare_AndRefusedOnAShareOfAnotherStorage()
    {
        await ChangeCredentialAsync(StorageId.ToUpperInvariant());

        await Assert.ThrowsAsync<ConflictException>(() => ChangeCredentialAsync("0b7e1f2a-5c3d-4e6f-8a9b-1c2d3e4f5a6b"));
    }
}

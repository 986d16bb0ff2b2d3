using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.StorageManagement;

/// <summary>
/// A local folder share of storage management: LocalStorageService checks the folder path of a new
/// storage, takes the server name from its host, and hands out a folder per job under the path.
/// </summary>
public class LocalStorageTests
{
    private static LocalStorageService Create(string storedPath)
    {
        var host = new managedHost();
        host.Set("objectName", "dc01");
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.TryGetAsync) && method.ReturnType == typeof(Task<managedHost>))
            {
                return Task.FromResult(((string)args[0]!).EndsWith("/host-1") ? host : null);
            }
            if (method.Name == nameof(IRequestService.TryGetAsync) && method.ReturnType == typeof(Task<localFileStorage>))
            {
                var storage = new localFileStorage();
                storage.Set(nameof(localFileStorage.path), storedPath);
                return Task.FromResult(storage);
            }
            return null;
        });
        return new LocalStorageService(LogManager.GetLogger(typeof(LocalStorageTests)), null!, null!, null!, null!, null!, requests);
    }

    private static CreateRequest NewStorage(string path, string hostId)
    {
        var storage = new localFileStorage();
        storage.Set(nameof(localFileStorage.path), path);
        storage.Set(nameof(localFileStorage.hostId), hostId);
        return new CreateRequest(FakeOf<IRequestPath>.Create((m, a) => null), storage);
    }

    [Fact]
    public async Task NewLocalStorage_TakesItsPathAsLocationAndTheHostName_AndJobsGetAFolderUnderIt()
    {
        var service = Create("/srv/backups");
        var request = NewStorage("/srv/backups", "host-1");

        await service.PreCreateAsync(request);

        Assert.Equal("/srv/backups", request.Item.Get<string>(nameof(managedStorage.location)));
        Assert.Equal(storageType.local, request.Item.Get<storageType>(nameof(managedStorage.type)));
        Assert.Equal("dc01", request.Item.Get<string>(nameof(localFileStorage.serverName)));

        var jobId = Guid.NewGuid();
        var location = await service.AcquireAsync("storage-1", jobId.ToString("N"), "job", false);
        Assert.Equal(Path.Combine("/srv/backups", $"{jobId} [job]"), location.path);
    }

    [Fact]
    public async Task NewLocalStorage_EmptyPathOrUnknownHost_IsRefused()
    {
        var service = Create("/srv/backups");

        await Assert.ThrowsAsync<BadRequestException>(() => service.PreCreateAsync(NewStorage("", "host-1")));
        await Assert.ThrowsAsync<NotFoundException>(() => service.PreCreateAsync(NewStorage("/srv/backups", "host-2")));
    }
}

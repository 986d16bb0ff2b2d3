using System.Text;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Compression;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Encryption;
using Microsoft.AspNetCore.DataProtection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Common;

public class CommonServicesTests
{
    [Fact]
    public async Task Compression_RoundTripsTextThroughBothForms()
    {
        var service = new CompressionService();
        const string text = "service manager, service manager, service manager";

        var packed = service.Compress(text);
        Assert.NotEqual(Encoding.UTF8.GetBytes(text), packed);
        using (var reader = new StreamReader(service.Decompress(packed)))
            Assert.Equal(text, reader.ReadToEnd());

        var packedAsync = await service.CompressAsync(text);
        using (var reader = new StreamReader(await service.DecompressAsync(new MemoryStream(packedAsync))))
            Assert.Equal(text, await reader.ReadToEndAsync());
    }

    [Fact]
    public void DataEncryption_UnprotectsOnlyWhatItProtected()
    {
        var encryption = new DataEncryption(new EphemeralDataProtectionProvider());

        var secret = encryption.Protect("p@ssw0rd");

        Assert.NotEqual("p@ssw0rd", secret);
        Assert.Equal("p@ssw0rd", encryption.Unprotect(secret));
        var other = new DataEncryption(new EphemeralDataProtectionProvider());
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => other.Unprotect(secret));
    }

    [Fact]
    public async Task NamedLocker_HoldsOneOwnerPerName()
    {
        var locker = new NamedLocker();

        using (var first = locker.TryLock("db", "job-1"))
        {
            Assert.NotNull(first);
            Assert.Null(locker.TryLock("db"));
            Assert.NotNull(locker.TryLock("other"));

            var busy = await locker.TryLockAsync("db", "job-2");
            Assert.Null(busy.Lock);
            Assert.Equal("job-1", busy.OwnerData);
        }

        var free = await locker.TryLockAsync("db", "job-2");
        Assert.NotNull(free.Lock);
        free.Lock.Dispose();
    }

    [Fact]
    public async Task NamedLocker_LockAsyncWaitsForTheHolder()
    {
        var locker = new NamedLocker();
        var held = await locker.LockAsync("name");

        var waiting = locker.LockAsync("name");
        await Task.Delay(50);
        Assert.False(waiting.IsCompleted);

        held.Dispose();
        using var next = await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("name", next.Name);
    }

    [Fact]
    public void PathUtils_JoinsUrlsWithSlashAndFoldersWithTheSystemSeparator()
    {
        Assert.Equal("https://host/share/backup", PathUtils.PathCombine("https://host/share/", "backup"));
        Assert.Equal(Path.Combine("/var/backups", "set1"), PathUtils.PathCombine("/var/backups/", "set1"));
        Assert.Equal("https://host/share", PathUtils.PathGetDirectoryName("https://host/share/backup"));
    }
}

using System.IO.Compression;
using System.Text;
using Cyverex.ServiceManager.Cache;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Compression;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Common;

public class CacheAndCompressionEdgeCaseTests
{
    private sealed class Resource : IDisposable
    {
        public volatile bool Disposed;

        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task Cache_SettingTheSameInstanceAgain_KeepsItUndisposed()
    {
        using var memory = new MemoryCache(new MemoryCacheOptions());
        var cache = new CacheService(memory, new CacheSettings { AbsoluteExpiration = TimeSpan.FromMinutes(5) },
            log4net.LogManager.GetLogger(typeof(CacheAndCompressionEdgeCaseTests)));
        var resource = new Resource();
        cache.SetAbsolute("session", resource, TimeSpan.FromMinutes(5));

        // refreshes the expiration of the entry it already holds
        cache.SetAbsolute("session", resource, TimeSpan.FromMinutes(10));
        // the replaced entry's eviction callback runs on the thread pool
        for (var i = 0; i < 20 && !resource.Disposed; i++)
        {
            await Task.Delay(50);
        }

        Assert.Same(resource, cache.Get<Resource>("session"));
        Assert.False(resource.Disposed);
    }

    [Fact]
    public void Compression_StreamForm_ReturnsAReadableStream()
    {
        const string text = "service manager, service manager, service manager";

        using var compressed = new CompressionService().Compress(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        compressed.Seek(0, SeekOrigin.Begin);

        using var reader = new StreamReader(new GZipStream(compressed, CompressionMode.Decompress));
        Assert.Equal(text, reader.ReadToEnd());
    }
}

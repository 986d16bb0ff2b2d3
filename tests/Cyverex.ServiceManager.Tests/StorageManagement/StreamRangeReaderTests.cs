using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Extensions;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Management = Cyverex.ServiceManager.Storage.Management;

namespace Cyverex.ServiceManager.Tests.StorageManagement;

/// <summary>
/// The range readers the share copies go through: the common one, which the cloud share clients take from
/// the factory, and the storage manager's own, which its Azure share client creates.
/// </summary>
public class StreamRangeReaderTests
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(StreamRangeReaderTests));

    // A source such as a network stream, whose reads give what has arrived: here at most 7 bytes a read.
    private sealed class ArrivingStream : MemoryStream
    {
        public ArrivingStream(byte[] data) : base(data) { }

        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 7));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            base.ReadAsync(buffer, offset, Math.Min(count, 7), cancellationToken);
    }

    private static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)i).ToArray();

    // Both readers over the same bytes, each on a stream of its own; a read that does not end fails the test.
    private static async Task<(byte[] Common, byte[] Management)> ReadBothAsync(Func<Stream> source, int partSize, long offset, long length)
    {
        using var services = new ServiceCollection()
            .AddSingleton(Logger)
            .AddCommonServices(new ConfigurationBuilder().Build())
            .BuildServiceProvider();
        var common = services.GetRequiredService<IFactory<IStreamRangeReader>>()
            .CreateInstance(source(), new RangeReaderParameters { StreamPartSize = partSize });
        var management = new Management.StreamRangeReader(Logger, source(), new Management.RangeReaderParameters { StreamPartSize = partSize });

        var timeout = TimeSpan.FromSeconds(10);
        return (await Task.Run(() => common.GetRangeAsync(offset, length, CancellationToken.None)).WaitAsync(timeout),
            await Task.Run(() => management.GetRangeAsync(offset, length, CancellationToken.None)).WaitAsync(timeout));
    }

    [Fact]
    public async Task RangeReachingPastTheEnd_ReturnsTheBytesLeft()
    {
        // a 4-byte request at offset 8 of a 9-byte stream read in 4-byte parts returns 1 byte
        var (common, management) = await ReadBothAsync(() => new MemoryStream(Data(9)), 4, 8, 4);

        Assert.Equal(new byte[] { 8 }, common);
        Assert.Equal(new byte[] { 8 }, management);
    }

    [Fact]
    public async Task SourceGivingPartOfEachRead_IsReadWhole()
    {
        var data = Data(100);

        var (common, management) = await ReadBothAsync(() => new ArrivingStream(data), 64, 0, 100);

        Assert.Equal(data, common);
        Assert.Equal(data, management);
    }
}

using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Cloud;

/// <summary>
/// The cloud module registers its share clients under the storageClientType names, and the
/// deployment service picks a client by such a name through the factory.
/// </summary>
public class CloudServicesTests
{
    [Fact]
    public void AddCloudServices_RegistersAShareClientUnderEachCloudClientTypeName()
    {
        var services = new ServiceCollection()
            .AddInjectionServices()
            .AddCloudServices(new ConfigurationBuilder().Build());
        using var provider = services.BuildServiceProvider();
        var clients = provider.GetRequiredService<IFactory<IStorageClient>>();

        Assert.True(clients.HasNamedService(storageClientType.AzureSas.ToString()));
        Assert.True(clients.HasNamedService(storageClientType.AzureRest.ToString()));
        Assert.True(clients.HasNamedService(storageClientType.AwsS3.ToString()));
        Assert.False(clients.HasNamedService(storageClientType.Smb.ToString()));

        var named = services.OfType<NamedDescriptor>().Where(d => d.ServiceType == typeof(IStorageClient))
            .ToDictionary(d => d.Name, d => d.ImplementationType!.Name);
        Assert.Equal("AzureShareSasClient", named["AzureSas"]);
        Assert.Equal("AzureShareRestClient", named["AzureRest"]);
        Assert.Equal("AwsShareClient", named["AwsS3"]);
    }
}

using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Common.Encryption;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Retention;
using Cyverex.ServiceManager.Retention.Extensions;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Maintenance;
using Cyverex.ServiceManager.Storage.SQL;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// The storage and retention modules as Startup joins them: AddStorageServices and
/// AddRetentioncServices register the query builder, the database start, the jobs and the
/// retention service, and UseStorageServices loads the database settings at start.
/// </summary>
public class StorageRegistrationTests
{
    [Fact]
    public void Registrations_JoinTheStorageJobs_AndUseStorageServicesLoadsTheDatabaseSettings()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DataBaseSettings:ConnectionString"] = "Server=127.0.0.1;Database=Cyverex;Integrated Security=true",
            })
            .Build();
        var services = new ServiceCollection()
            .AddStorageServices(configuration)
            .AddRetentioncServices();

        bool Has(Type service, Type implementation) =>
            services.Any(d => d.ServiceType == service && d.ImplementationType == implementation);

        Assert.True(Has(typeof(IQueryBuilder), typeof(QueryBuilder)));
        Assert.True(Has(typeof(IDatabaseInitializer), typeof(DatabaseInitializer)));
        Assert.True(Has(typeof(IDatabaseRetentionService), typeof(DatabaseRetentionService)));
        Assert.True(Has(typeof(IJobAction), typeof(MaintenanceAction)));
        Assert.True(Has(typeof(IJobAction), typeof(MigrationAction)));
        Assert.True(Has(typeof(IJobAction), typeof(RetentionAction)));
        Assert.True(Has(typeof(Cyverex.ServiceManager.Retention.Contracts.Services.IRetentionService), typeof(RetentionService)));

        // What the host and the common module bring that PersistentSettings needs.
        var log = LogManager.GetLogger(typeof(StorageRegistrationTests));
        services.AddSingleton(log)
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton<IFileSystemService>(new FileSystemService(log))
            .AddSingleton<IDataEncryption>(new DataEncryption(new EphemeralDataProtectionProvider()))
            .AddSingleton(FakeOf<IConfigurationFile>.Create((m, a) => null));
        using var provider = services.BuildServiceProvider();

        new ApplicationBuilder(provider).UseStorageServices();

        Assert.Equal("Server=127.0.0.1;Database=Cyverex;Integrated Security=true",
            provider.GetRequiredService<IOptions<DataBaseSettings>>().Value.ConnectionString);
    }
}

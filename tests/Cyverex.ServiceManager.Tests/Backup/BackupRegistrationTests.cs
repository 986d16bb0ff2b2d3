using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

/// <summary>
/// The backup module as Startup joins it: AddBackupServices registers the link backup service,
/// which resolves once the services it takes from the other modules stand beside it.
/// </summary>
public class BackupRegistrationTests
{
    [Fact]
    public void AddBackupServices_RegistersLinkBackupService_WhichResolvesBesideItsDependencies()
    {
        var services = new ServiceCollection()
            .AddBackupServices(new ConfigurationBuilder().Build());

        Assert.Contains(services, d => d.ServiceType == typeof(ILinkBackupService) && d.ImplementationType == typeof(LinkBackupService));

        // What the storage, provider, schema and common modules bring, as answering doubles.
        foreach (var parameter in typeof(LinkBackupService).GetConstructors().Single().GetParameters())
        {
            var fake = parameter.ParameterType == typeof(ILog)
                ? LogManager.GetLogger(typeof(BackupRegistrationTests))
                : typeof(FakeOf<>).MakeGenericType(parameter.ParameterType).GetMethod("Create")!
                    .Invoke(null, new object[] { (Func<System.Reflection.MethodInfo, object?[], object?>)((_, _) => null) })!;
            services.AddSingleton(parameter.ParameterType, fake);
        }

        using var provider = services.BuildServiceProvider();

        Assert.IsType<LinkBackupService>(provider.GetRequiredService<ILinkBackupService>());
    }
}

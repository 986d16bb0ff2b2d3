using Cyverex.ServiceManager.Logging.Extensions;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Logging;

public class LoggingTests
{
    [Fact]
    public void AddLog4Net_WithoutALoggerSettingsSection_StillGivesTheServiceItsLogger()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Logging:LogLevel:Default"] = "Information",
        }).Build();

        using var provider = new ServiceCollection().AddLog4Net(configuration).BuildServiceProvider();

        Assert.NotNull(provider.GetRequiredService<ILog>());
    }
}

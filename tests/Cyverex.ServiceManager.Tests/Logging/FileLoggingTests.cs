using Cyverex.ServiceManager.Logging.Extensions;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Logging;

public class FileLoggingTests
{
    [Fact]
    public void AddLog4Net_CreatesTheFolder_WritesMessagesFromTheLevelUpAndErrorsAlsoToTheErrorFile()
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory("sm-logs").FullName, "logs");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["LoggerSettings:Path"] = folder,
            ["LoggerSettings:Level"] = "INFO",
        }).Build();

        using var provider = new ServiceCollection().AddLog4Net(configuration).BuildServiceProvider();
        var log = provider.GetRequiredService<ILog>();
        log.Debug("below the level");
        log.Info("service started");
        log.Error("database unreachable");

        var messages = File.ReadAllText(Path.Combine(folder, "svcmgr.log"));
        var errors = File.ReadAllText(Path.Combine(folder, "svcmgrerr.log"));
        Assert.DoesNotContain("below the level", messages);
        Assert.Contains(",I,", messages.Split('\n').Single(l => l.Contains("service started")));
        Assert.Contains(",E,", messages.Split('\n').Single(l => l.Contains("database unreachable")));
        Assert.Contains("database unreachable", errors);
        Assert.DoesNotContain("service started", errors);
    }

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

using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Encryption;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.SQL;
using log4net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// The storage settings as the service start reads them: PersistentSettings.Load takes the
/// DataBaseSettings section, decrypts the password and hands the result to everyone holding the
/// options; the connection service and the LocalDB manager read the connection from there.
/// </summary>
public class StorageSettingsTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(StorageSettingsTests));

    internal static (PersistentSettings Settings, IOptions<DataBaseSettings> Options, List<object> Saved) Create(
        DataEncryption encryption, string connectionString)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DataBaseSettings:ConnectionString"] = connectionString,
                ["DataBaseSettings:CommandTimeout"] = "120",
            })
            .Build();
        var saved = new List<object>();
        var file = FakeOf<IConfigurationFile>.Create((method, args) =>
        {
            if (method.Name == nameof(IConfigurationFile.Set) && (string)args[0]! == "DataBaseSettings")
            {
                saved.Add(args[1]!);
            }
            return null;
        });
        var options = Options.Create(new DataBaseSettings());
        var configurator = new DatabaseSettingsConfigurator(new FileSystemService(Log), Log);
        return (new PersistentSettings(file, configurator, config, encryption, options, Log), options, saved);
    }

    [Fact]
    public void Load_ReadsDataBaseSettingsAndDecryptsThePassword_SaveStoresItEncrypted()
    {
        var encryption = new DataEncryption(new EphemeralDataProtectionProvider());
        var stored = $"Server=127.0.0.1;Database=Cyverex;User ID=svc;Password={encryption.Protect("s3cret")}";
        var (settings, options, saved) = Create(encryption, stored);

        settings.Load();

        var loaded = new SqlConnectionStringBuilder(options.Value.ConnectionString);
        Assert.Equal("127.0.0.1", loaded.DataSource);
        Assert.Equal("s3cret", loaded.Password);
        Assert.Equal(120, options.Value.CommandTimeout);

        settings.Save(new DataBaseSettings { ConnectionString = options.Value.ConnectionString + ";Application Name=svc" });

        var written = new SqlConnectionStringBuilder(Assert.IsType<DataBaseSettings>(Assert.Single(saved)).ConnectionString);
        Assert.NotEqual("s3cret", written.Password);
        Assert.Equal("s3cret", encryption.Unprotect(written.Password));
        Assert.NotEqual("svc", written.ApplicationName);
    }

    [Fact]
    public void LocalDbManager_ReadsTheInstanceFromTheConnection_AndFindsNoInstanceHere()
    {
        var encryption = new DataEncryption(new EphemeralDataProtectionProvider());
        var (shared, sharedOptions, _) = Create(encryption, @"Data Source=(localdb)\.\CyverexShared;Integrated Security=true");
        shared.Load();
        var sharedManager = new LocalDbManager(new DatabaseConnectionService(shared, sharedOptions, Log), Log);

        Assert.True(sharedManager.Configured);
        Assert.True(sharedManager.Shared);
        Assert.Equal("CyverexShared", sharedManager.Instance);
        Assert.Equal(@".\CyverexShared", sharedManager.SharedInstance);
        // LocalDB exists only on Windows: no instance is found and no upgrade is offered.
        Assert.False(sharedManager.InstanceExists);
        Assert.False(sharedManager.IsUpgradeAvailable());

        var (server, serverOptions, _) = Create(encryption, "Server=127.0.0.1;Database=Cyverex;Integrated Security=true");
        server.Load();
        var serverManager = new LocalDbManager(new DatabaseConnectionService(server, serverOptions, Log), Log);

        Assert.False(serverManager.Configured);
        Assert.Null(serverManager.Instance);
    }
}

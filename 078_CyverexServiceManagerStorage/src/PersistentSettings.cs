/*
 * Loads and saves the database settings, keeping the connection-string password protected in the
 * configuration file and in plain form in memory. Load reads the "DataBaseSettings" section, lets
 * the configurator adjust it, unprotects the password and copies the result into the shared
 * options instance. Save does the reverse: it drops the application name, protects the password
 * and writes a copy through the configuration file.
 */
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Data.Common;

namespace Cyverex.ServiceManager.Storage;

public class PersistentSettings : IPersistentSettings
{
    private readonly IConfiguration config;
    private readonly ILog logger;
    private readonly IDataEncryption encryptor;
    private readonly IConfigurationFile configurationFile;
    private readonly IDatabaseSettingsConfigurator settingsConfigurator;
    /// <summary>
    /// Load copies its result into this instance's Value, so code reading the same options instance
    /// sees the decrypted settings.
    /// </summary>
    private IOptions<DataBaseSettings> settings;

    /// <summary>
    /// Creates the persistent settings.
    /// </summary>
    /// <param name="configurationFile">The configuration file system.</param>
    /// <param name="settingsConfigurator">The database settings configurator.</param>
    /// <param name="config">The configuration.</param>
    /// <param name="encryptor">The encryptor.</param>
    /// <param name="settings">The settings.</param>
    /// <param name="logger">The logger.</param>
    public PersistentSettings(IConfigurationFile configurationFile, IDatabaseSettingsConfigurator settingsConfigurator, IConfiguration config, IDataEncryption encryptor, IOptions<DataBaseSettings> settings, ILog logger)
    {
        this.config = config;
        this.logger = logger;
        this.encryptor = encryptor;
        this.settings = settings;
        this.settingsConfigurator = settingsConfigurator;
        this.configurationFile = configurationFile;
    }

    /// <summary>
    /// Loads the database settings.
    /// </summary>
    /// <returns>Storage settings.</returns>
    public DataBaseSettings Load()
    {
        logger.Info("Loading DB settings");

        DataBaseSettings loadedSettings = config.GetSection("DataBaseSettings").Get<DataBaseSettings>();
        settingsConfigurator.Configure(loadedSettings);

        // Check password is encrypted
        SqlConnectionStringBuilder connectionStringBuilder = new(loadedSettings.ConnectionString);

        // An empty or absent password, as with integrated security, skips decryption entirely.
        if (!string.IsNullOrEmpty(connectionStringBuilder.Password))
        {
            try
            {
                // If Unprotect throws, the connection string keeps the password as read and only
                // the exception message is logged.
                connectionStringBuilder.Password = encryptor.Unprotect(connectionStringBuilder.Password);
                // Post decrypted password string
                loadedSettings.ConnectionString = connectionStringBuilder.ConnectionString;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to decrypt DB password: " + ex.Message);
            }
        }

        settings.Value.CopyFrom(loadedSettings);

        return loadedSettings;
    }

    /// <summary>
    /// Saves the database settings.
    /// </summary>
    /// <param name="settings">The settings.</param>
    public void Save(DataBaseSettings settings)
    {
        SqlConnectionStringBuilder connectionStringBuilder = new(settings.ConnectionString);

        logger.Info("Saving DB settings: " + connectionStringBuilder.GetMaskedString());

        // The application name is not persisted, and Remove's result is discarded because the key
        // may simply be absent.
        _ = connectionStringBuilder.Remove("Application Name");

        if (!string.IsNullOrEmpty(connectionStringBuilder.Password))
        {
            connectionStringBuilder.Password = encryptor.Protect(connectionStringBuilder.Password);
        }

        // A new object receives the rewritten connection string, so the caller's settings keep
        // their plain password.
        DataBaseSettings settingsToSave = new(settings)
        {
            ConnectionString = connectionStringBuilder.ToString()
        };

        configurationFile.Set("DataBaseSettings", settingsToSave);
    }
}

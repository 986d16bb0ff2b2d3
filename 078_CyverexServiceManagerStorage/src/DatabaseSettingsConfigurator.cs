/*
 * Makes a LocalDB connection string's attached database file path absolute by expanding
 * environment variables and resolving relative paths against the current directory. It then
 * ensures the file's folder exists through the injected file system service. The settings object
 * is changed in place, and any exception is logged as a warning rather than thrown.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Extensions;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace Cyverex.ServiceManager.Storage;

public class DatabaseSettingsConfigurator(IFileSystemService directoryService, log4net.ILog logger) : IDatabaseSettingsConfigurator
{
    readonly log4net.ILog logger = logger;
    readonly IFileSystemService directoryService = directoryService;

    public void Configure(DataBaseSettings settings)
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(settings.ConnectionString);
            if (builder.IsLocalDb() && !string.IsNullOrEmpty(builder.AttachDBFilename))
            {
                var path = Environment.ExpandEnvironmentVariables(builder.AttachDBFilename);
                // Paths using the |DataDirectory| token are left as they are, and no folder is
                // created for them.
                if (path.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase))
                    return;
                // For example, "db\app.mdf" with current directory C:\svc becomes
                // C:\svc\db\app.mdf.
                if (!Path.IsPathFullyQualified(path))
                    path = Path.Join(Environment.CurrentDirectory, path);

                // The path is written back only when expansion or joining changed it, so an
                // already absolute path is neither logged nor rewritten.
                if (builder.AttachDBFilename != path)
                {
                    logger.Info($"Updating DB path {builder.AttachDBFilename} : {path}");
                    builder.AttachDBFilename = path;
                    settings.ConnectionString = builder.ConnectionString;
                }

                var folderPath = Path.GetDirectoryName(path)!;
                // Runs even when the path was unchanged, so the folder is checked on every LocalDB
                // call.
                directoryService.CreateFolder(folderPath, true);
            }
        }
        catch (Exception e)
        {
            // On failure the connection string keeps whatever value it had at that point.
            logger.Warn($"An error occurred while checking a db location folder.", e);
        }
    }
}

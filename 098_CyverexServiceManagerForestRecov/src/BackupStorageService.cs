/*
 * Finds or creates backup storage records through the request service, links and unlinks them from
 * a domain-controller backup job, and records free space and capacity. The default network storage
 * is built on the running machine in a fixed order: pick a lettered fixed volume with the most
 * free space, ensure a local account and its stored credential, create a folder and SMB share,
 * then register the share path with that credential. Local storage paths go through one validator
 * that rejects empty and UNC paths, wildcards and invalid characters, and returns a normalized
 * form. Every shell session taken from the factory is disposed after its use.
 */
namespace Cyverex.ServiceManager.ForestRecovery;

using System.DirectoryServices;
using System.Security.Principal;
using Contracts;
using log4net;
using Microsoft.Extensions.Primitives;
using ServiceManager.Schema.Contracts.Models;
using ServiceManager.Schema.Contracts.Models.StorageManagement;
using ServiceManager.Schema.Contracts.Models.Configuration;
using ServiceManager.Schema.Contracts.Models.Jobs;
using ServiceManager.Schema.Contracts.Models.Agents;
using Resources;
using Provider.Contracts;
using Provider.Contracts.Extensions;
using Provider.Contracts.Query;
using Provider.Contracts.Requests;
using PowerShell.Contracts;
using Common.Contracts;
using Common.Contracts.Exceptions;
using Licensing.Contracts.Services;
using Agents.Contracts;

public class BackupStorageService : IBackupStorageService
{
    private const string AdminDescription = "Default Daltator Guardian Storage Administrator";
    /// <summary>
    /// The same account name is written again as a literal where the stored credential name is
    /// built, so both must change together.
    /// </summary>
    private const string AdminName = "GuardianStorageAdmin";
    /// <summary>
    /// The storage path registered in CreateDefaultNetworkStorageAsync spells this share name as a
    /// literal, so the two must stay in step.
    /// </summary>
    private const string DefaultShareName = "NetworkBackupStorage";
    private const string DefaultShareDescription = "Daltator Guardian Backup Location";

    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IShellSessionFactory sessionFactory;
    private readonly IPasswordGenerator passwordGenerator;
    private readonly IFileSystemService fileSystemService;
    private readonly ILicenseCheck licenseCheck;

    public BackupStorageService(
        ILog logger,
        IFileSystemService fileSystemService,
        IShellSessionFactory sessionFactory,
        IPasswordGenerator passwordGenerator,
        IRequestService requestService,
        ILicenseCheck licenseCheck)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.sessionFactory = sessionFactory;
        this.passwordGenerator = passwordGenerator;
        this.fileSystemService = fileSystemService;
        this.licenseCheck = licenseCheck;
    }

    public async Task<networkStorage> CreateDefaultNetworkStorageAsync()
    {
        // The same filter is reused in the conflict handler, so the retry looks for exactly the
        // record the first search would have found.
        string filter = $"{nameof(directoryObject.name)} eq '{Messages.StorageMgmt_DefaultNetSorageName}' and " +
                        $"{nameof(managedStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq false";
        try
        {
            networkStorage networkStorage = await requestService
                .SearchFirstAsync<networkStorage>(GraphPath.Storages, null, new FilterOption[1]
                {
                    new FilterOption(filter)
                });
            // An existing record is returned as it is; the account, folder and share are not
            // checked again.
            if (networkStorage != null)
            {
                return networkStorage;
            }

            string volume = await GetDefaultStorageVolumeAsync();
            // With no usable volume nothing is created and the caller gets null.
            if (string.IsNullOrEmpty(volume))
            {
                return null;
            }

            // The credential comes first because the share grants full access to its account name.
            passwordCredential admin = await CreateStorageAdminAsync();
            await CreateBackupShareAsync(volume, admin);
            // On a machine named SRV1 the registered path is \\SRV1\NetworkBackupStorage.
            return await requestService.CreateAsync<networkStorage>(GraphPath.Storages, new networkStorage
            {
                name = Messages.StorageMgmt_DefaultNetSorageName,
                path = "\\\\" + Environment.MachineName + "\\NetworkBackupStorage",
                type = storageType.network,
                credential = admin
            }, ExecutionFlow.Default, RequestExtension.CreateSkipValidationOptions());
        }
        catch (ConflictException e)
        {
            // A conflict means a matching record now exists, so the search is repeated and its
            // result, which may still be null, is returned.
            logger.Warn("Failed to create default network storage", e);
            // If it already exists, load it again
            return await requestService
                .SearchFirstAsync<networkStorage>(GraphPath.Storages, null, new FilterOption[1]
                {
                    new FilterOption(filter)
                });
        }
        catch (Exception ex)
        {
            // Any other failure, including a share error rethrown by CreateBackupShareAsync, is
            // logged and falls through to null.
            logger.Error("Failed to create default network storage", ex);
        }

        return null;
    }

    public async Task<localFileStorage> CreateLocalStorageAsync(string path, string hostId, string hostName, bool isTemp = false)
    {
        // Invalid input throws BadRequestException before any request is made, and the search then
        // uses the normalized form, so "D:\Backups\" is matched as "D:\Backups".
        path = ValidatePath(path);
        string query = $"hostId eq '{UriHelper.EscapeValue(hostId)}'";

        if (!string.IsNullOrEmpty(path))
        {
            // A record matches if either its path or its location equals the path, scoped to the
            // host.
            query += $" and ({nameof(fileStorage.path)} eq '{UriHelper.EscapeValue(path)}' or " +
                     $"{nameof(fileStorage.location)} eq '{UriHelper.EscapeValue(path)}')";
        }

        localFileStorage localFileStorage = await requestService
            .SearchFirstAsync<localFileStorage>(GraphPath.Storages, null, new FilterOption[1]
            {
                new FilterOption(query)
            });

        if (localFileStorage == null)
        {
            string name = string.Format(Messages.StorageMgmt_LocalStorageName, hostName);
            // The name is formatted from the host name, then made unique among storages before
            // creation.
            name = await requestService.GenerateUniqueNameAsync(GraphPath.Storages, name);

            localFileStorage = new localFileStorage
            {
                name = name,
                path = path ?? @"%PROGRAMDATA%\Cyverex Software\Guardian\Backups",
                hostId = hostId,
                temporary = isTemp
            };

            localFileStorage = await requestService.CreateAsync<localFileStorage>(GraphPath.Storages, localFileStorage);
        }

        return localFileStorage;
    }

    /// <summary>
    /// The path is neither validated nor normalized here, so it must equal the stored text exactly;
    /// an empty path lists every storage of the host with the requested temporary flag.
    /// </summary>
    public async Task<IEnumerable<localFileStorage>> GetLocalStoragesAsync(string path, string hostId, string hostName, bool isTemp = false)
    {
        string query = $"hostId eq '{UriHelper.EscapeValue(hostId)}'";

        if (!string.IsNullOrEmpty(path))
        {
            query += $" and {nameof(localFileStorage.path)} eq '{UriHelper.EscapeValue(path)}'";
        }

        // bool.ToString gives "True" or "False", which is lowered to the filter literal true or
        // false.
        query += $" and temporary eq {isTemp.ToString().ToLower()}";

        return await requestService.SearchAllAsync<localFileStorage>(GraphPath.Storages, null, new FilterOption[1]
        {
            new FilterOption(query)
        });

    }

    /// <summary>
    /// Failures propagate to the caller, unlike the local variant, which only logs them.
    /// </summary>
    public async Task LinkNetworkStorageAsync(networkStorage storage, string jobId)
    {
        // Compose the path in terms of jobs and job type.
        // We need this because $ref only supported when writing to explicitly specified entity set 
        string linkPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob", "storages");
        await requestService.LinkAsync(linkPath, storage.objectPath);
    }

    /// <summary>
    /// Link failures are logged as warnings and swallowed, so the caller continues.
    /// </summary>
    public async Task LinkLocalStorageAsync(localFileStorage localStore, string jobId)
    {
        try
        {
            string linkPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob", "storages");
            await requestService.LinkAsync(linkPath, localStore.objectPath);
            logger.Info($"Linked local storage {localStore.name} to plan {jobId}");
        }
        catch(Exception ex)
        {
            logger.Warn($"Failed to link local storage {localStore.name} to plan {jobId}", ex);
        }
    }

    public async Task CleanLocalStoragesLinksAsync(string jobId)
    {
        // cleanup non-existing storages
        try
        {
            // remove links for controllers that do not exist
            string dcsPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob", "controllers");
            // The job's controllers are loaded once and the local storages linked to the job are
            // compared against their names.
            List<backupDCSettings> dcs = await requestService.SearchAllAsync<backupDCSettings>(dcsPath);

            string storagesPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob", "storages");
            List<localFileStorage> links = await requestService.SearchAllAsync<localFileStorage>(storagesPath, null, new FilterOption[1]
            {
                new FilterOption("objectType eq 'cyverex.graph.localFileStorage'")
            });
            foreach (var localStore in links)
            {
                // Storages without a server name are never unlinked; the name match ignores case,
                // so "DC01" keeps a storage whose server name is "dc01".
                if (!string.IsNullOrEmpty(localStore.serverName) &&
                    !dcs.Any(dc => dc.name.Equals(localStore.serverName, StringComparison.OrdinalIgnoreCase)))
                {
                    // UnlinkLocalStorageAsync swallows its own errors, so one failed unlink does
                    // not stop the loop.
                    await UnlinkLocalStorageAsync(localStore, jobId);
                }
            }

        }
        catch(Exception ex)
        {
            // Any failure while loading the controllers or storages ends the cleanup with a
            // warning and no exception.
            logger.Warn($"Failed to cleanup local storages on plan {jobId}", ex);
        }
    }

    public async Task UnlinkLocalStorageAsync(localFileStorage localStore, string jobId)
    {
        try
        {
            string linkPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob", "storages");
            await requestService.UnlinkAsync(linkPath, localStore.objectPath);
            logger.Info($"Unlinked local storage {localStore.name} from plan {jobId}");
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to unlink local storage {localStore.name} from plan {jobId}", ex);
        }
    }

    public Task<string> ValidateLocalPathAsync(string path)
    {
        // ValidatePath runs before the task is built, so an invalid path throws from this call
        // itself rather than through the returned task.
        return Task.FromResult(ValidatePath(path));
    }

    public async Task UpdateLocalStorageAsync(string storageId, localStorageInfo storageInfo)
    {
        // A null info sends no request.
        if (storageInfo != null)
        {
            // Only free space and capacity are set on the object sent to the typed storage path.
            localFileStorage fileStorage = new localFileStorage();
            fileStorage.freeSpace = storageInfo.freeSpace;
            fileStorage.capacity = storageInfo.capacity;
            await requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Storages, storageId, "cyverex.graph.localFileStorage"),
                fileStorage);
        }
    }

    public async Task<networkStorage> GetDefaultStorageAsync()
    {
        // Any enabled, non-temporary network storage qualifies, not only the one with the default
        // name; null when none exists.
        string filter = $"{nameof(directoryObject.disabled)} eq false and {nameof(managedStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq false";
        networkStorage networkStorage = await requestService.SearchFirstAsync<networkStorage>(GraphPath.Storages, null, new FilterOption[1] { new FilterOption(filter) });
        return networkStorage;
    }

    private async Task<passwordCredential> CreateStorageAdminAsync()
    {
        string fullAccountName = Environment.MachineName + "\\GuardianStorageAdmin";
        string filter = $"{nameof(directoryObject.name)} eq '{fullAccountName}' and {nameof(passwordCredential.type)} eq '{credentialType.activeDirectory}'";
        passwordCredential credential = await requestService.SearchFirstAsync<passwordCredential>(GraphPath.Credentials, null, new FilterOption[]{ new FilterOption(filter) });

        // An existing credential is reused without checking that the local account still exists.
        if (credential != null)
        {
            logger.Warn($"Default storage user credentials already exists {credential}");
            return credential;
        }

        IShellSession session = await sessionFactory.CreateAsync((IEnumerable<ShellScript>)null);
        try
        {
            Dictionary<string, object> param = new Dictionary<string, object>
            {
                { "Include", "NTDS" }
            };
            // A result from the NTDS service lookup only causes a warning; creation goes on either
            // way.
            bool isDC = session.InvokePipeCommand("Get-Service", param).Any();
            if (isDC)
            {
                logger.Warn("Creating a default network storage on a DC");
            }

            string password = passwordGenerator.GenerateDefault();

            // Build computer name and account
            var localComputer = new DirectoryEntry($"WinNT://{Environment.MachineName},computer");
            // The account is added through the WinNT provider on the local computer entry, so it
            // is a local machine account.
            DirectoryEntry newAccount = localComputer.Children.Add(AdminName, "user");

            //set password and user properties of our newAccount
            newAccount.Invoke("SetPassword", new object[] { password });
            newAccount.Invoke("Put", new object[] { "Description", AdminDescription });
            newAccount.Invoke("Put", new object[] { "FullName", AdminDescription });
            newAccount.Invoke("Put", new object[] { "UserFlags", 0x10000 }); //PasswordNeverExpires
            // Password and properties are only written when CommitChanges runs.
            newAccount.CommitChanges();

            credential = new passwordCredential
            {
                name = fullAccountName,
                description = AdminDescription,
                password = password,
                type = credentialType.activeDirectory
            };

            // The stored credential keeps the generated password so the storage can authenticate
            // to the share.
            return await requestService.CreateAsync<passwordCredential>(GraphPath.Credentials, credential);
        }
        finally
        {
            // The session is disposed whether account creation succeeds or throws.
            session?.Dispose();
        }
    }

    private async Task<string> GetDefaultStorageVolumeAsync()
    {
        try
        {
            // The Storage module is imported into the session before Get-Volume is run.
            using (var session = await sessionFactory.CreateAsync(new[] { new ShellScript("Storage Module", "Import-Module Storage -SkipEditionCheck") }))
            {
                IEnumerable<IShellObject> volumes = session.InvokePipeCommand("Get-Volume");
                // The NotFoundException is caught below, so an empty volume list also yields null.
                if (!volumes.Any())
                    throw new NotFoundException();

                // Volumes are tried from most to least free space, and a volume without
                // SizeRemaining counts as 0; with D: having 500 GB free and C: 100 GB, D: is
                // checked first.
                foreach (IShellObject volume in volumes.OrderByDescending(v => v.GetValue<ulong>("SizeRemaining", 0)))
                {
                    // DriveLetter
                    var letter = volume.GetValue<char>("DriveLetter", ' ');
                    // A space means the volume has no drive letter, and such volumes are skipped.
                    if (letter != ' ')
                    {
                        var dt = volume.GetValue("DriveType")?.ToString();
                        if (dt == "3" || dt == "Fixed")
                        {
                            // The result always ends in a backslash, such as "D:\", which the
                            // share path builder relies on.
                            return $"{letter}:\\";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error("Failed to determine defuault storage volume", ex);
        }

        return null;
    }

    private async Task CreateBackupShareAsync(string volume, passwordCredential creds)
    {
        using (var session = await sessionFactory.CreateAsync((IEnumerable<ShellScript>)null))
        {
            // Check if share exists locally
            try
            {
                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    { "Name", DefaultShareName }
                };
                var Share = session.InvokePipeCommand("Get-SmbShare", param);
                // An existing share with this name ends the method, whatever folder it points to.
                if (Share?.Any() == true)
                    return;
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged and share creation is attempted anyway.
                logger.Info("Unable to retrieve NetworkBackupStorage share", ex);
            }

            string path = null;
            
            try
            {
                // follow standard for ProgramData
                if (Environment.SystemDirectory.StartsWith(volume, StringComparison.OrdinalIgnoreCase))
                {
                    // When the volume holds the system directory, for example "C:\" with
                    // "C:\Windows\system32", the folder goes under the expanded ProgramData path;
                    // otherwise it goes directly under the volume root.
                    path = "%PROGRAMDATA%\\Cyverex Software\\Guardian\\NetworkBackupStorage";
                    path = Environment.ExpandEnvironmentVariables(path);
                }
                else
                {
                    path = $"{volume}Cyverex Software\\Guardian\\NetworkBackupStorage";
                }

                // The folder is created and the storage account gets full file-system access
                // before the share is published.
                fileSystemService.CreateFolder(path, true);
                fileSystemService.GrantFullAccess(path, creds.name);
                var others = new List<string>();
                others.Add(WindowsIdentity.GetCurrent().Name);
                others.Add(creds.name);
                try
                {
                    // The built-in Administrators group name is resolved from its well-known SID,
                    // so the localized name is used.
                    others.Add( new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).ToString());
                }
                catch
                {
                    // we can fail in non-English systems, but we still want to continue
                }

                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    { "Name", DefaultShareName },
                    { "Description", DefaultShareDescription },
                    { "Path", path },
                    { "FullAccess", others.ToArray() }
                };

                // Full share access goes to the current process identity, the storage account and,
                // when resolved, the Administrators group.
                session.InvokePipeCommand("New-SmbShare", param);
            }
            catch (Exception ex)
            {
                // The error is rethrown after logging, so the caller does not register a storage
                // for a share that was not created.
                logger.Warn($"Failed to create storage folder {path}", ex);
                throw;
            }
        }
    }

    private string ValidatePath(string storagePath)
    {
        // UNC paths such as "\\server\share" parse as absolute UNC URIs and are rejected, as are
        // null and empty paths.
        if (string.IsNullOrEmpty(storagePath) || (Uri.TryCreate(storagePath, UriKind.Absolute, out Uri uri) && uri.IsUnc))
            throw new BadRequestException(Errors.Forest_LocalStoragePathInvalid);

        // Environment variables are expanded only for the checks; the returned path keeps the
        // unexpanded text unless it is fully qualified.
        string expanded = Environment.ExpandEnvironmentVariables(storagePath);

        if (!Path.IsPathRooted(expanded))
            throw new BadRequestException(Errors.Forest_LocalStoragePathInvalid);

        string root = Path.GetPathRoot(expanded);
        // Only the part after the root is scanned, so "C:\a?b" is rejected for the wildcard while
        // the drive colon is not examined.
        string path = expanded[root.Length..];

        if (path.IndexOfAny(Path.GetInvalidPathChars()) != -1
            || path.IndexOfAny(new char[] { '*', '?' }) != -1)
            throw new BadRequestException(Errors.Forest_LocalStoragePathInvalid);

        // A bare drive "C:" becomes "C:\", while trailing slashes and spaces are trimmed
        // otherwise, so "D:\Data\ " becomes "D:\Data".
        if (storagePath.EndsWith(":"))
            storagePath += "\\";
        else
            storagePath = storagePath.TrimEnd('/', '\\', ' ');

        try
        {
            if (Path.IsPathFullyQualified(storagePath))
                return Path.GetFullPath(storagePath);

            // Relative is here for compatibility
            string basePath = "Z:\\zzz";
            // A path that does not start with a separator gets a base ending in a backslash, which
            // decides how much of the resolved result is cut away below.
            if (!storagePath.StartsWith("\\") && !storagePath.StartsWith("/"))
                basePath += "\\";
            string fullPath = Path.GetFullPath(storagePath, basePath);
            // For "\backups" the base stays "Z:\zzz", GetFullPath gives "Z:\backups", and cutting
            // the two-character "Z:" root returns "\backups".
            return basePath.EndsWith("\\")
                ? fullPath[basePath.Length..]
                : fullPath[Path.GetPathRoot(basePath).TrimEnd('\\').Length..];
        }
        catch (Exception)
        {
            // Any exception while resolving is turned into the same invalid-path error as the
            // checks above.
            throw new BadRequestException(Errors.Forest_LocalStoragePathInvalid);
        }
    }
}

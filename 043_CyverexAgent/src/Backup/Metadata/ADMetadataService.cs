/*
 * Collects Active Directory metadata and local machine information by running functions from a
 * PowerShell module embedded in the assembly. Each call writes the module to a new temporary
 * folder, imports it in a script run through the injected PowerShell engine, and deletes the
 * folder in a finally block. Directory metadata comes back as a PowerShell object whose properties
 * hold JSON strings, and GetActiveDirectoryInfoAsync turns each string into a typed object. The
 * OperationContext and CancellationToken setters pass their values on to the engine, so set them
 * before any script runs.
 */
using log4net;
using System.Management.Automation;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Microsoft.Extensions.Options;
using Cyverex.Agent.Backup.Options;
using EnsureThat;

namespace Cyverex.Agent.Backup.Metadata;

public class ADMetadataService : IADMetadataService
{
    private readonly ILog _log;
    private readonly IPowerShellEngine _powerShell;
    private readonly IJsonSerializer _jsonSerializer;
    /// <summary>
    /// Not readonly because the OperationContext setter replaces it.
    /// </summary>
    private IOperationContext _context;
    private readonly BackupConfig _config;
   
    private CancellationToken _cancellationToken;

    /// <summary>
    /// ActiveDirectory
    /// </summary>
    /// <param name="powerShell">powershell workflow engine</param>
    public ADMetadataService(ILog log, IPowerShellEngine powerShell, IJsonSerializer jsonSerializer, IOptions<BackupConfig> options)
    {
        _log = log;
        _powerShell = powerShell;
        _jsonSerializer = jsonSerializer;
        _config = options.Value;
    }

    /// <summary>
    /// The setter keeps this service and the PowerShell engine on the same context, and the engine
    /// gets the value only through this setter.
    /// </summary>
    public IOperationContext OperationContext
    {
        get => _context;
        set
        {
            _context = value;
            _powerShell.OperationContext = value;
        }
    }

    /// <summary>
    /// Stored here and forwarded to the engine, so the scripts this service runs see the same
    /// token.
    /// </summary>
    public CancellationToken CancellationToken
    {
        get => _cancellationToken;
        set
        {
            _cancellationToken = value;
            _powerShell.CancellationToken = value;
        }
    }

    /// <summary>
    /// Obtains domain, forest, DC names, sids, paths, etc.
    /// </summary>
    public async Task<ADMetadata> GetActiveDirectoryMetadataAsync()
    {

        // Both credentials are default, so account is null and no credential environment variables
        // are set before the script runs.
        return await GetActiveDirectoryMetadataAsync(default, default);
    }

    /// <summary>
    /// Each JSON field is deserialized in its own try block, so a malformed field is logged and
    /// left unset while the others are still filled in. The raw strings stay in JsonMetadata either
    /// way.
    /// </summary>
    public async Task<ActiveDirectoryInfo> GetActiveDirectoryInfoAsync(string account = default, string password=default)
    {
        var result = new ActiveDirectoryInfo();
        result.JsonMetadata = await GetActiveDirectoryMetadataAsync(account, password);

        try
        {
            if (result.JsonMetadata.ForestControllers != null)
            {
                result.ForestControllers = _jsonSerializer.Deserialize<MachineInfo[]>(result.JsonMetadata.ForestControllers, false);
            }
        } catch (Exception e)
        {
            _log.Error("Failed to deserialize forest controllers metadata", e);
        }


        try
        {
            // DomainController is skipped when it is empty as well as when it is null, while the
            // other fields are only checked for null.
            if (!String.IsNullOrEmpty(result.JsonMetadata.DomainController))
            {
                result.DomainController = _jsonSerializer.Deserialize<MachineInfo>(result.JsonMetadata.DomainController, false);
            }
        }
        catch (Exception e)
        {
            _log.Error("Failed to deserialize controller metadata", e);
        }

        try
        {
            if (result.JsonMetadata.Domain != null)
            {
                result.Domain = _jsonSerializer.Deserialize<DomainInfo>(result.JsonMetadata.Domain, false);
            }
        }
        catch (Exception e)
        {
            _log.Error("Failed to deserialize domain metadata", e);
        }

        try
        {
            if (result.JsonMetadata.Forest != null)
            {
                result.Forest = _jsonSerializer.Deserialize<ForestInfo>(result.JsonMetadata.Forest, false);
            }
        }
        catch (Exception e)
        {
            _log.Error("Failed deserialize forest metadata", e);
        }

        return result;
    }

    public async Task<ADMetadata> GetActiveDirectoryMetadataAsync(string account, string password)
    {
        _log.Debug("Getting ActiveDirectory metadata");

        if (!string.IsNullOrEmpty(account))
        {
            // The credentials reach the module through process environment variables, not through
            // the script text, and only when an account is given.
            Environment.SetEnvironmentVariable("AdMetaUserPassword", password);
            Environment.SetEnvironmentVariable("AdMetaUserName", account);
        }
        string adMetadataModulePath = ExtractModule();
        PSObject[] psObjects = null;
        try
        {
            // The module folder path is placed inside single quotes, and WaitADWSTimeout from
            // BackupConfig is inserted into the script unchanged.
            psObjects = await _powerShell.InvokePSScriptAsync<PSObject[]>(
                    $@"
                    $DebugPreference='Continue'
                    $ProgressPreference='SilentlyContinue'

                    import-module '{adMetadataModulePath}'
                    Get-ADMetadata -WaitADWSTimeout {_config.WaitADWSTimeout}
                ", true);
        }
        finally
        {
            // Setting each variable to null removes it from the process environment, whether the
            // script succeeded or threw.
            Environment.SetEnvironmentVariable("AdMetaUserPassword", default);
            Environment.SetEnvironmentVariable("AdMetaUserName", default);
            Cleanup(adMetadataModulePath);
        }
        // Only the first output object that wraps a PSCustomObject is used, and other output such
        // as plain strings is ignored.
        var result = psObjects.FirstOrDefault(d => d.BaseObject is PSCustomObject);
        _log.Debug($"Result: {result}");
        if (result != null)
        {
            var metadata = new ADMetadata();
            // Each property should hold a JSON string, and a value of any other type becomes null
            // through the as cast.
            metadata.DomainController = result.Properties["DomainController"].Value as string;
            metadata.Domain = result.Properties["Domain"].Value as string;
            metadata.Forest = result.Properties["Forest"].Value as string;
            metadata.ForestControllers = result.Properties["Controllers"].Value as string;


            return metadata;
        }
        _log.Error("Unable to get AD metadata. Result is null");
        return null;
    }

    public async Task<MachineInfo> GetMachineInfoAsync()
    {
        string adMetadataModulePath = ExtractModule();
        try
        {
            var psObjects = await _powerShell.InvokePSScriptAsync<PSObject[]>(
                $@"
                    $DebugPreference='Continue'
                    $ProgressPreference='SilentlyContinue'

                    import-module '{adMetadataModulePath}'
                    Get-MachineInfo -WaitADWSTimeout {_config.WaitADWSTimeout}
                ", true);
            return ConvertToMachineInfo(psObjects);
        }
        finally
        {
            Cleanup(adMetadataModulePath);
        }
    }

    /// <summary>
    /// Copies the embedded ADMetadata.psm1 into TEMP\&lt;new GUID&gt;\ADMetadata and returns that
    /// folder. Importing the folder loads the .psm1 file with the same name, and a new GUID on
    /// every call keeps separate calls from sharing files.
    /// </summary>
    private string ExtractModule()
    {
        string tempDirectory = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString(), "ADMetadata");
        Directory.CreateDirectory(tempDirectory);
        using (var fileStream = File.CreateText(Path.Combine(tempDirectory, "ADMetadata.psm1")))
        {
            using (var embeddedModuleStream = GetType().Assembly.GetManifestResourceStream("Cyverex.Agent.Backup.PSScripts.ADMetadata.ADMetadata.psm1"))
            {
                // Throws when no embedded resource has this name, so the module file is left empty
                // and nothing is copied.
                EnsureArg.IsNotNull(embeddedModuleStream, "Embedded resource ADMetadata.psm1");
                embeddedModuleStream.CopyTo(fileStream.BaseStream);
            }
        }

        return tempDirectory;
    }

    /// <summary>
    /// Failures are only logged as warnings, so a failed delete inside a finally block does not
    /// replace the script's result or exception.
    /// </summary>
    private void Cleanup(string modulePath)
    {
        try
        {
            Directory.Delete(modulePath, true);
        }
        catch(Exception e)
        {
            _log.Warn("Unable to delete file " + modulePath, e);
        }
    }

    /// <summary>
    /// Takes the last string in the output, skipping null entries and non-string objects, and
    /// deserializes it as MachineInfo. For output [PSCustomObject, "debug", "{json}"] it parses
    /// "{json}". It returns null when the array is null, holds no string, or its last string is
    /// empty.
    /// </summary>
    public MachineInfo ConvertToMachineInfo(PSObject[] psObjects)
    {
        string data = psObjects?
            .Select(d => d?.BaseObject)
            .OfType<string>()
            .LastOrDefault();
        _log.Debug(data);
        return string.IsNullOrEmpty(data) ? null : _jsonSerializer.Deserialize<MachineInfo>(data, false);

    }
}

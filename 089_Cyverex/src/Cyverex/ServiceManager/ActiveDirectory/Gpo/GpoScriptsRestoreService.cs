/*
 * Restores Group Policy logon, logoff, startup and shutdown script settings into a GPO folder on
 * SYSVOL. The public entry point checks that the change sets contain script items, impersonates
 * the given account and works in a fresh folder under %TEMP%. There it loads the existing
 * scripts.ini or psscripts.ini files from SYSVOL, applies removed, updated and created items to
 * in-memory section lists, writes the resulting ini files and decompressed script bodies, then
 * copies each written relative path back onto SYSVOL. The [ScriptsConfig] section, which holds the
 * StartExecutePSFirst and EndExecutePSFirst flags, is read from and written to the psscripts.ini
 * files only. GetScriptIniFileValue caches one parsed file per relative name, so every change to a
 * file lands in the same lists before WriteFilesAsync runs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

/// <summary>
/// Both interfaces are served from the same handledTypes array, so the types reported as supported
/// are the ones the restore checks for.
/// </summary>
internal class GpoScriptsRestoreService : IGpoScriptsRestoreService, IGpoSupportedTypesService
{
    private readonly ILog _logger;
    /// <summary>
    /// Runs the SYSVOL file work under the account passed to RestoreGpoSettingsAsync.
    /// </summary>
    private readonly IRunAsService _runAsService;
    private const string ScriptsIniPath = @"Scripts\scripts.ini";
    private const string PsScriptsIniPath = @"Scripts\psscripts.ini";
    private const string StartupScripts = @"Scripts\Startup";
    private const string ShutdownScripts = @"Scripts\Shutdown";

    private Dictionary<string, string> scriptsIniFiles = new()
    {
        { "Machine ", @"Machine\Scripts\scripts.ini" }
    };

    /// <summary>
    /// These are the two model types handled here. They are compared directly as CLR types in
    /// RestoreGpoSettingsAsync and by prefixed name in IsSupportedRestore.
    /// </summary>
    private static readonly System.Type[] handledTypes =
    {
        typeof(gpoScriptSetting), typeof(gpoScriptsConfigSettings)
    };

    public GpoScriptsRestoreService(
        ILog log,
        IRunAsService runAsService
    )
    {
        _logger = log;
        _runAsService = runAsService;
    }

    public bool IsSupportedRestore(IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> gpoPolicySetting)
    {
        // Matches each object's GetObjectType() string against "microsoft.ad." plus the type name,
        // e.g. "microsoft.ad.gpoScriptSetting". A null sequence or no shared name gives false.
        return gpoPolicySetting != null
               && gpoPolicySetting
                   .Select(a => a.GetObjectType())
                   .Intersect(handledTypes.Select(a => "microsoft.ad." + a.Name))
                   .Any();
    }

    public IEnumerable<System.Type> GetSupportedTypes()
    {
        return handledTypes;
    }

    /// <summary>
    /// Entry point that does the whole restore under impersonation. It returns true only when at
    /// least one ini or script file was written and copied to sysvolPath.
    /// </summary>
    public async Task<bool> RestoreGpoSettingsAsync(string sysvolPath,
        string user,
        string password,
        IEnumerable<gpoPolicySetting> removedItems,
        IEnumerable<gpoPolicySetting> updatedItems,
        IEnumerable<gpoPolicySetting> createdItems
    )
    {
        // Compares exact runtime types, so items of other gpoPolicySetting kinds are ignored. If
        // none of the three sequences holds a handled type, nothing is impersonated or written.
        if (!(removedItems.Select(a => a.GetType()).Intersect(handledTypes).Any()
              || createdItems.Select(a => a.GetType()).Intersect(handledTypes).Any()
              || updatedItems.Select(a => a.GetType()).Intersect(handledTypes).Any()))
        {
            _logger.Debug("GPO Restore: no Security settings ");
            return false;
        }

        var res = await _runAsService.RunImpersonatedAsync(user, password, async () =>
        {
            _logger.Info("GPO Restore: Running under account " + user);
            _logger.Info("GPO Restore: Trying to access to SysVol on DC " + sysvolPath);
            // Reads the attributes only to touch the share under the impersonated account. An
            // unreachable path fails here, before any temp folder is created.
            var access = File.GetAttributes(sysvolPath);
            // A new GUID-named folder keeps each run's output apart. The inner overload mirrors
            // SYSVOL's relative layout inside it.
            var localTempDirPath = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"),
                Guid.NewGuid().ToString());
            Directory.CreateDirectory(localTempDirPath);
            var files = await RestoreGpoSettingsAsync(localTempDirPath, sysvolPath, removedItems, updatedItems,
                createdItems);
            // The inner overload returns relative paths. These are resolved against both the temp
            // folder and SYSVOL, so only the files it wrote are copied.
            CopyFiles(localTempDirPath, sysvolPath, files);
            return files.Any();
        });
        return res;
    }


    /// <summary>
    /// Maps a script type to its relative ini path. For example, Logon with isPowerShell true gives
    /// User\Scripts\psscripts.ini, and Shutdown with false gives Machine\Scripts\scripts.ini. Any
    /// other enum value gives an empty string.
    /// </summary>
    private string GetIniFileName(scriptType scriptType, bool isPowerShell)
    {
        var prefix = isPowerShell ? "ps" : "";
        switch (scriptType)
        {
            case scriptType.Startup:
            case scriptType.Shutdown:
                return $@"Machine\Scripts\{prefix}scripts.ini";
            case scriptType.Logoff:
            case scriptType.Logon:
                return $@"User\Scripts\{prefix}scripts.ini";
            default:
                return String.Empty;
        }
    
    }

    #region Updates
    /// <summary>
    /// Gives every item of the same script type whose order is at or above fromItemOrder.order,
    /// other than fromItemOrder itself, the single value fromItemOrder.order + 1. Items of other
    /// script types are left as they are.
    /// </summary>
    public static void UpdateItemsOrder(IEnumerable<gpoScriptSetting> items, gpoScriptSetting fromItemOrder)
    {
        int nextOrder = fromItemOrder.order + 1;
        IEnumerable<gpoScriptSetting> itemForUpdate = items
            .Where(a => a.scriptType == fromItemOrder.scriptType)
            .OrderBy(a => a.order)
            .Where(a => a.order >= fromItemOrder.order && a != fromItemOrder);
        foreach (var item in itemForUpdate)
        {
            item.order = nextOrder;
        }
    }

    public static void UpdateOrder(List<gpoScriptSetting> values)
    {
        // The comparer subtracts orders, so lower orders come first. List.Sort is not stable, so
        // items with equal orders may end up in either sequence.
        values.Sort((l, r) => l.order - r.order);
        int order = 0;
        // Renumbers densely from zero. For example, orders 3, 7, 5 sort to 3, 5, 7 and become 0,
        // 1, 2, which matches the nCmdLine keys GetFileContent writes.
        foreach (var item in values)
        {
            item.order = order++;
        }
    }

    /// <summary>
    /// Removes only the first item whose name matches exactly. The return value tells callers
    /// whether a renumbering is needed.
    /// </summary>
    public static bool RemoveByName(List<gpoScriptSetting> values, string name)
    {
        var removedItem = values.Where(a => a.name == name).FirstOrDefault();
        if (removedItem != null)
        {
            values.Remove(removedItem);
        }
        return removedItem != null;
    }
    #endregion

    #region Script's Config Parse
    /// <summary>
    /// Reads the [ScriptsConfig] section of an existing ini file and reports each flag through the
    /// matching callback. If the section or a key is missing, that callback is never invoked.
    /// </summary>
    private static void ParseScriptConfigSection(string iniFilePath,
        Action<psRunOrder> updateStart,
        Action<psRunOrder> updateEnd
    )
    {
        IniParser iniParser = new(Path.Combine(iniFilePath));
        var scriptsConfigSection = iniParser.FindSection("ScriptsConfig");
        if (scriptsConfigSection != null)
        {
            if (scriptsConfigSection.TryGetValue("StartExecutePSFirst", out var psFirstStartValue))
            {
                // Only "true" or "false", in any letter case, are mapped: true means RunPSFirst
                // and false means RunPSSecond. Any other text leaves the callback uncalled.
                if (psFirstStartValue.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    updateStart.Invoke(psRunOrder.RunPSFirst);
                }
                else if (psFirstStartValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    updateStart.Invoke(psRunOrder.RunPSSecond);
                }
            }

            if (scriptsConfigSection.TryGetValue("EndExecutePSFirst", out var psFirstEndValue))
            {
                if (psFirstEndValue.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    updateEnd.Invoke(psRunOrder.RunPSFirst);
                }
                else if (psFirstEndValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    updateEnd.Invoke(psRunOrder.RunPSSecond);
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Builds all changed files under localTempDirPath from the current SYSVOL content and the
    /// three change sets. It returns the relative paths of every ini and script file written there.
    /// The order matters: removals run first, then config changes, then creates and updates.
    /// </summary>
    public async Task<IEnumerable<string>> RestoreGpoSettingsAsync(
        string localTempDirPath,
        string targetSysVolPath,
        IEnumerable<gpoPolicySetting> removedItems,
        IEnumerable<gpoPolicySetting> updatedItems,
        IEnumerable<gpoPolicySetting> createdItems
    )
    {
        // With no changes at all, nothing is read or written and the empty result means nothing is
        // copied.
        if (!(removedItems.Any() || updatedItems.Any() || createdItems.Any()))
        {
            return Array.Empty<string>();
        }

        // Keyed by relative ini path, then by script type name such as "Logon". The inner lists
        // are the ones later written out.
        var iniFiles = new Dictionary<string, Dictionary<string, List<gpoScriptSetting>>>();

        #region ScriptsConfig
        // Keyed by the psscripts.ini relative path. An entry here makes WriteFilesAsync emit a
        // [ScriptsConfig] section for that file.
        var iniFilesConfig = new Dictionary<string, gpoScriptsConfigSettings>();

        var machineScriptsGpoIniFileName = GetIniFileName(scriptType.Shutdown, true);
        // The dictionary is still empty at this point, so whether the machine psscripts.ini exists
        // on SYSVOL decides if its current flags are loaded. StartExecutePSFirst feeds
        // startupPSRunOrder and EndExecutePSFirst feeds shutdownPSRunOrder.
        if (!iniFilesConfig.TryGetValue(machineScriptsGpoIniFileName, out var machineScriptsConfig)
            && File.Exists(Path.Combine(targetSysVolPath, machineScriptsGpoIniFileName)))
        {
            iniFilesConfig[machineScriptsGpoIniFileName] = machineScriptsConfig = new gpoScriptsConfigSettings();
            ParseScriptConfigSection(Path.Combine(targetSysVolPath, machineScriptsGpoIniFileName),
                startValue => machineScriptsConfig.startupPSRunOrder = startValue,
                endValue => machineScriptsConfig.shutdownPSRunOrder = endValue);
        }

        var userScriptsGpoIniFileName = GetIniFileName(scriptType.Logon, true);
        // The same load for the user file, where StartExecutePSFirst feeds logonPSRunOrder and
        // EndExecutePSFirst feeds logoffPSRunOrder.
        if (!iniFilesConfig.TryGetValue(userScriptsGpoIniFileName, out var userScriptsConfig)
            && File.Exists(Path.Combine(targetSysVolPath, userScriptsGpoIniFileName)))
        {
            iniFilesConfig[userScriptsGpoIniFileName] = userScriptsConfig = new gpoScriptsConfigSettings();
            ParseScriptConfigSection(Path.Combine(targetSysVolPath, userScriptsGpoIniFileName),
                startValue => userScriptsConfig.logonPSRunOrder = startValue,
                endValue => userScriptsConfig.logoffPSRunOrder = endValue);
        }
        #endregion

        // Remove old
        foreach (var removedItemGroup in removedItems
                     .OfType<gpoScriptSetting>()
                     .GroupBy(a => new { a.scriptType, a.isPowerShell }))
        {
            // Grouping by type and PowerShell flag means each group touches exactly one ini file
            // and one section within it.
            var iniFile = GetScriptIniFileValue(removedItemGroup.Key.scriptType, removedItemGroup.Key.isPowerShell, targetSysVolPath, iniFiles);
            foreach (gpoScriptSetting removedItem in removedItemGroup)
            {
                // A name missing from the file is skipped silently. The remaining items are
                // renumbered only after an actual removal, so for example removing order 1 from 0,
                // 1, 2 leaves 0, 1.
                if (iniFile.TryGetValue($"{removedItemGroup.Key.scriptType}", out var values)
                    && RemoveByName(values, removedItem.name))
                {
                    UpdateOrder(values);
                }
            }
        }

        foreach (var removedItem in removedItems.OfType<gpoScriptsConfigSettings>())
        {
            // A removed config item with any machine flag drops the machine entry. Only an item
            // without machine flags can drop the user entry. Without an entry, the script-file
            // loop in WriteFilesAsync writes no [ScriptsConfig] lines for that file.
            if (removedItem.startupPSRunOrder.HasValue || removedItem.shutdownPSRunOrder.HasValue)
            {
                iniFilesConfig.Remove(GetIniFileName(scriptType.Shutdown, true));
            }
            else if(removedItem.logonPSRunOrder.HasValue || removedItem.logoffPSRunOrder.HasValue)
            {
                iniFilesConfig.Remove(GetIniFileName(scriptType.Logon, true));
            }
        }

        // Create or update Configs
        var scriptsConfigItems = updatedItems.Union(createdItems)
            .OfType<gpoScriptsConfigSettings>();
        foreach (var item in scriptsConfigItems)
        {
            // An incoming config item replaces whatever was read from SYSVOL for that file, not
            // merged key by key. An item carrying both machine and user flags is stored for the
            // machine file only.
            if (item.startupPSRunOrder.HasValue || item.shutdownPSRunOrder.HasValue)
            {
                iniFilesConfig[GetIniFileName(scriptType.Shutdown, true)] = item;
            }
            else if (item.logonPSRunOrder.HasValue || item.logoffPSRunOrder.HasValue)
            {
                iniFilesConfig[GetIniFileName(scriptType.Logon, true)] = item;
            }
        }

        // Create or update
        foreach (var itemGroup in updatedItems.Union(createdItems)
                     .OfType<gpoScriptSetting>()
                     .GroupBy(a => new { a.scriptType, a.isPowerShell }))
        {
            // Reuses the cached parse if removals already loaded this file, so both steps work on
            // the same lists.
            var iniFile = GetScriptIniFileValue(itemGroup.Key.scriptType, itemGroup.Key.isPowerShell, targetSysVolPath, iniFiles);

            if (iniFile.TryGetValue($"{itemGroup.Key.scriptType}", out var values))
            {
                // For update we need to remove existing
                foreach (var item in itemGroup)
                {
                    // Taking out an existing entry with the same name first turns an update into a
                    // re-insert at its new position, and keeps duplicates out.
                    RemoveByName(values, item.name);
                }

                foreach (var item in itemGroup.OrderBy(a => a.order))
                {
                    // Items are placed in ascending order so earlier inserts don't shift later
                    // targets. For example, with A and B present, C with order 1 gives A, C, B,
                    // and an order past the end appends.
                    if (item.order >= values.Count)
                    {
                        values.Add(item);
                    }
                    else
                    {
                        values.Insert(item.order, item);
                    }
                }

                // Renumbering after the inserts closes gaps, so the written keys run 0, 1, 2 and
                // so on.
                UpdateOrder(values);
            }
            else // For create we need just sort list
            {
                values = new List<gpoScriptSetting>(itemGroup.OrderBy(a => a.order));
                UpdateOrder(values);

                // Storing the new list in the cached dictionary is what makes WriteFilesAsync
                // include this section.
                iniFile[$"{itemGroup.Key.scriptType}"] = values;
            }
        }

        // Ini files are written before the script bodies. Both return paths relative to the temp
        // folder, which are then merged into one set.
        var updatedFiles = await WriteFilesAsync(localTempDirPath, targetSysVolPath, iniFiles, iniFilesConfig);

        // Only script settings carrying data produce a file here; the others only change ini
        // entries.
        var createdFiles = await CreateScriptFilesAsync(localTempDirPath, updatedItems.Union(createdItems).OfType<gpoScriptSetting>());

        return updatedFiles.Union(createdFiles);
    }

    /// <summary>
    /// Returns the parsed contents of one ini file, reading it from SYSVOL on first use and caching
    /// it in iniFiles. A file that doesn't exist yet yields an empty dictionary, which is still
    /// cached.
    /// </summary>
    private Dictionary<string, List<gpoScriptSetting>> GetScriptIniFileValue(scriptType scriptType, bool isPowerShell, string targetSysVolPath, Dictionary<string, Dictionary<string, List<gpoScriptSetting>>> iniFiles)
    {
        Dictionary<string, List<gpoScriptSetting>> scriptIniFile = null;
        var fileName = GetIniFileName(scriptType, isPowerShell);
        if (!iniFiles.TryGetValue(fileName, out scriptIniFile))
        {
            scriptIniFile = new Dictionary<string, List<gpoScriptSetting>>();
            // Grab existing items from file
            var fileFullPath = Path.Combine(targetSysVolPath, fileName);
            if (File.Exists(fileFullPath))
            {
                IniParser iniParser = new(fileFullPath);
                foreach (IniSection section in iniParser.Sections.Values)
                {
                    // Only sections named after a scriptType value, in any letter case, are
                    // loaded. [ScriptsConfig] and other sections are left out of the returned
                    // lists.
                    if (Enum.TryParse(section.Name, true, out scriptType existingScriptType))
                    {
                        foreach (DictionaryEntry item in section.GetUnsortedKeyValueList())
                        {
                            var itemKey = item.Key.ToString();
                            // Each nCmdLine key starts one script. Its number prefix, e.g. 2 in
                            // "2CmdLine", becomes the order, and the matching "2Parameters" key
                            // supplies the parameters, or an empty string if absent.
                            if (itemKey.Contains("CmdLine"))
                            {
                                var order = Convert.ToInt32(itemKey.Substring(0, itemKey.IndexOf("CmdLine")));
                                string command = item.Value.ToString(), parameters;

                                if (!scriptIniFile.TryGetValue($"{existingScriptType}", out var values))
                                {
                                    scriptIniFile[$"{existingScriptType}"] = values = new List<gpoScriptSetting>();
                                }

                                // The command text is also used as the name, so RemoveByName
                                // matches file entries by their command.
                                values.Add(new gpoScriptSetting()
                                {
                                    scriptType = existingScriptType,
                                    command = command,
                                    name = command,
                                    order = order,
                                    parameters = section.TryGetValue($"{order}Parameters", out parameters)
                                        ? parameters
                                        : ""
                                });
                            }
                        }
                    }
                }
            }

            iniFiles[fileName] = scriptIniFile;
        }
        return scriptIniFile;
    }

    /// <summary>
    /// Writes each ini file into targetPath and returns the set of relative names written. Files
    /// with script sections are fully rewritten. Files that only have a config change are patched
    /// line by line.
    /// </summary>
    public async Task<IEnumerable<string>> WriteFilesAsync(
        string targetPath,
        string sourceSysVolPath,
        Dictionary<string, Dictionary<string, List<gpoScriptSetting>>> values,
        Dictionary<string, gpoScriptsConfigSettings> iniFilesConfig
    )
    {
        var updatedFiles = new HashSet<string>();

        foreach (var scriptIniFile in values)
        {
            var fileName = scriptIniFile.Key;
            var fullPath = Path.Combine(targetPath, fileName);
            string[] scriptsConfigLines = Array.Empty<string>();
            // The config lines, when present, go above all script sections in the rewritten file.
            if (iniFilesConfig.TryGetValue(fileName, out var config))
            {
                scriptsConfigLines = GetScriptConfigContent(config);
            }
            List<string> lines = GetFileContent(scriptIniFile.Value.SelectMany(a => a.Value))
                .ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark. The same
            // encoding is used again when the file is read back below.
            await File.WriteAllLinesAsync(fullPath, scriptsConfigLines.Concat(lines), Encoding.Unicode);
            updatedFiles.Add(fileName);
        }

        // Handles config entries whose file was not rewritten above. Their existing content is
        // kept and only [ScriptsConfig] is swapped.
        foreach (var scriptConfig in iniFilesConfig.Where(a => !updatedFiles.Contains(a.Key)))
        {
            var fileName = scriptConfig.Key;
            var fullPath = Path.Combine(targetPath, fileName);

            List<string> updates = new List<string>();

            string[] scriptsConfigLines = GetScriptConfigContent(scriptConfig.Value);

            // Starts from a copy already in the temp folder when there is one, otherwise from the
            // SYSVOL file.
            var path = File.Exists(fullPath)
                ? fullPath
                : Path.Combine(sourceSysVolPath, fileName);
            bool isReplaced = false;
            if (File.Exists(path))
            {
                string[] lines = await File.ReadAllLinesAsync(path, Encoding.Unicode);

                bool skip = false;

                foreach (string line in lines)
                {
                    // A header line ends any skipped old config block. The old [ScriptsConfig]
                    // lines are dropped until the next header and the new lines take their place.
                    // For example, [Logon], 0CmdLine=a.ps1, [ScriptsConfig],
                    // StartExecutePSFirst=false keeps the first two lines and replaces the rest.
                    if (line.StartsWith('['))
                    {
                        if (line.Contains("[ScriptsConfig]"))
                        {
                            updates.AddRange(scriptsConfigLines);
                            skip = true;
                            isReplaced = true;
                            continue;
                        }

                        skip = false;
                    }

                    if (!skip)
                    {
                        updates.Add(line);
                    }
                }
            }

            // When no old section was found, including when no source file exists, the config
            // lines are put at the top.
            if (!isReplaced)
            {
                updates.InsertRange(0, scriptsConfigLines);
            }

            // An empty result, meaning no source lines and no config lines, writes nothing and is
            // not reported.
            if (updates.Any())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                await File.WriteAllLinesAsync(fullPath, updates, Encoding.Unicode);
                updatedFiles.Add(fileName);
            }
        }

        return updatedFiles;
    }

    /// <summary>
    /// Turns a config into ini lines: a [ScriptsConfig] header, then one key per set flag. A null
    /// config gives no lines at all, while a config with no set flags gives just the header.
    /// </summary>
    private string[] GetScriptConfigContent(gpoScriptsConfigSettings config)
    {
        static string ToBoolStr(psRunOrder? a)
        {
            // RunPSFirst becomes "true" and any other value becomes "false". For example,
            // RunPSSecond on startup writes StartExecutePSFirst=false.
            return (a == psRunOrder.RunPSFirst).ToString().ToLower();
        }

        List<string> result = new List<string>();
        void ConvertValue(psRunOrder? a, string name)
        {
            // Null and PSNotConfigured flags are left out, so the key is simply absent from the
            // file.
            if (a != null && a != psRunOrder.PSNotConfigured)
            {
                result.Add(name + "=" + ToBoolStr(a));
            }
        }
        if (config != null)
        {
            result.Add("[ScriptsConfig]");
            // Logoff and shutdown both map to EndExecutePSFirst, and logon and startup both map to
            // StartExecutePSFirst. Each line is emitted for every set flag.
            ConvertValue(config.logoffPSRunOrder, "EndExecutePSFirst");
            ConvertValue(config.shutdownPSRunOrder, "EndExecutePSFirst");
            ConvertValue(config.logonPSRunOrder, "StartExecutePSFirst");
            ConvertValue(config.startupPSRunOrder, "StartExecutePSFirst");
        }
        return result.ToArray();
    }

    /// <summary>
    /// Lazily yields the script sections. Nothing is produced until the caller enumerates, and an
    /// empty input yields no lines.
    /// </summary>
    private IEnumerable<string> GetFileContent(IEnumerable<gpoScriptSetting> items)
    {
        if (items.Any())
        {
            // Sections come out in scriptType enum order. Within each section, entries are in
            // ascending order.
            var groupedItems = items
                .OrderBy(a => a.scriptType)
                .GroupBy(a => a.scriptType);
            foreach (IGrouping<scriptType, gpoScriptSetting> group in groupedItems)
            {
                // For example, a Logon item with order 0, command a.ps1 and parameters -x yields
                // [Logon], 0CmdLine=a.ps1 and 0Parameters=-x.
                yield return $"[{group.Key}]";
                foreach (var _ in group.OrderBy(a => a.order))
                {
                    yield return $"{_.order}CmdLine={_.command}";
                    yield return $"{_.order}Parameters={_.parameters}";
                }
            }
        }
    }

    /// <summary>
    /// Copies each relative path from the temp folder to SYSVOL, overwriting existing files and
    /// creating missing folders.
    /// </summary>
    private void CopyFiles(
        string localTempPath,
        string targetSysVolPath,
        IEnumerable<string> filesToCopy
    )
    {
        foreach (var relativePath in filesToCopy)
        {
            var localFilePath = Path.Combine(localTempPath, relativePath);
            var destFilePath = Path.Combine(targetSysVolPath, relativePath);

            if (!Directory.Exists(Path.GetDirectoryName(destFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destFilePath));
            }

            // Identical source and target paths, compared case-insensitively, are skipped so a
            // file is never copied onto itself.
            if (!localFilePath.Equals(destFilePath, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Info($"Copy {localFilePath} => {destFilePath}");
                var destFile = new FileInfo(destFilePath);
                // For a hidden target, the Hidden flag is cleared for the overwrite and set again
                // afterwards, so the file stays hidden.
                if (destFile.Exists && (destFile.Attributes & FileAttributes.Hidden) != 0)
                {
                    destFile.Attributes &= ~FileAttributes.Hidden; // Remove Hidden
                    File.Copy(localFilePath, destFilePath, true);
                    destFile.Attributes |= FileAttributes.Hidden; // Put it back.
                }
                else
                {
                    File.Copy(localFilePath, destFilePath, true);
                }
            }
        }
    }

    /// <summary>
    /// Writes the decompressed body of each script that carries data and returns the relative paths
    /// written. Items without data, paths outside their folder and failed writes are left out of
    /// the result.
    /// </summary>
    private async Task<IEnumerable<string>> CreateScriptFilesAsync(string targetPath, IEnumerable<gpoScriptSetting> items)
    {
        List<string> result = new();
        foreach (var item in items)
        {
            var computerFolder = (item.scriptType == scriptType.Shutdown || item.scriptType == scriptType.Startup)
                ? "Machine"
                : "User";
            // Startup and Shutdown go under Machine and the other types under User. For example, a
            // Logon item with command map.ps1 gives User\Scripts\Logon\map.ps1.
            var filePath = Path.Combine(computerFolder, "Scripts", item.scriptType.ToString(), item.command);
            if (item.data != null)
            {
                var scriptsFolder = Path.GetFullPath(Path.Combine(targetPath, computerFolder, "Scripts", item.scriptType.ToString()));
                var scriptPath = Path.GetFullPath(Path.Combine(targetPath, filePath));
                // Both paths are made absolute first, so a command such as ..\x.ps1 that resolves
                // outside the script-type folder is logged and skipped instead of written.
                if (!scriptPath.StartsWith(scriptsFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Error($"Cannot create file {filePath}: path is outside of {scriptsFolder}");
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(scriptPath));
                    using (var writer = File.Create(scriptPath))
                    {
                        // The stored bytes are gzip data; UnZip expands them into a stream that is
                        // copied into the new file.
                        await UnZip(item.data).CopyToAsync(writer);
                    }

                    result.Add(filePath);
                }
                catch (Exception ex)
                {
                    // A failure only drops this file from the result, so the remaining scripts are
                    // still written.
                    _logger.Error($"Cannot create file {filePath}", ex);
                }
            }

        }
        return result;
    }

    /// <summary>
    /// Decompresses gzip bytes fully into memory and returns the stream positioned at its start.
    /// Only the compressed input is disposed here; the returned stream belongs to the caller.
    /// </summary>
    public static Stream UnZip(byte[] bytes)
    {
        // Use a MemoryStream to cache the decompressed bytes
        using (var compressedStream = new MemoryStream(bytes))
        {
            MemoryStream decompressedStream = new MemoryStream();

            using (var zs = new GZipStream(compressedStream, CompressionMode.Decompress))
            {
                zs.CopyTo(decompressedStream);
            }

            // Ensures anything reading from this stream will start at the
            // beginning, and not where we finished decompressing
            decompressedStream.Seek(0, SeekOrigin.Begin);

            return decompressedStream;
        }
    }

}

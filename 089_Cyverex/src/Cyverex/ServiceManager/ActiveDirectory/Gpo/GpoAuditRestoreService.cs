/*
 * Applies removed, updated and created audit settings and global SACL settings to the advanced
 * audit policy CSV stored under a GPO's SYSVOL folder. The SYSVOL overload returns early when no
 * item has a handled runtime type. Otherwise, under impersonation, it creates the CSV if it is
 * missing and runs the file-to-file overload, which writes to a new file in a per-call temp
 * folder. It then copies that file back over the SYSVOL CSV. The file-to-file overload streams the
 * rows: it keeps the header, drops or replaces audit rows by GUID, and sets global SACL rows
 * aside. It then appends the created audit rows, the untouched SACL rows, and the created and
 * updated SACL rows.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using SimpleImpersonation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class GpoAuditRestoreService : IGpoAuditRestoreService, IGpoSupportedTypesService
{
    /// <summary>
    /// IsSupportedRestore maps these to object type strings of the form "microsoft.ad." plus the
    /// type name, for example "microsoft.ad.gpoAuditSetting".
    /// </summary>
    private static readonly Type[] handledTypes =
[
        typeof(gpoAuditSetting),
        typeof(gpoGlobalSaclSetting)
    ];

    /// <summary>
    /// Relative to the GPO's SYSVOL path; the header has seven columns, the count TryParseLine
    /// requires.
    /// </summary>
    private const string AdvancedAuditCsvPath = @"Machine\microsoft\windows nt\Audit\audit.csv";
    private const string AdvancedAuditCsvHeader = "Machine Name,Policy Target,Subcategory,Subcategory GUID,Inclusion Setting,Exclusion Setting,Setting Value";

    private readonly ILog _logger;
    private readonly IRunAsService _runAsService;

    public GpoAuditRestoreService(ILog log, IRunAsService runAsService)
    {
        _logger = log;
        _runAsService = runAsService;
    }

    public IEnumerable<Type> GetSupportedTypes() => handledTypes;

    /// <summary>
    /// A null sequence gives a null comparison result, so "== true" turns it into false.
    /// </summary>
    public bool IsSupportedRestore(IEnumerable<GraphObject> gpoPolicySetting) =>
        gpoPolicySetting?.Select(a => a.GetObjectType()).Intersect(handledTypes.Select(a => $"microsoft.ad.{a.Name}")).Any() == true;

    /// <summary>
    /// An existing file is left untouched; a new file holds only the header, which the rewrite then
    /// copies as its first line.
    /// </summary>
    private async Task<string> EnsureSysvolFilesAsync(string sysvolPath)
    {
        var sourceAuditCsv = Path.Combine(sysvolPath, AdvancedAuditCsvPath);
        if (!File.Exists(sourceAuditCsv))
        {
            _logger.Info($"Creating {sourceAuditCsv} ");
            Directory.CreateDirectory(Path.GetDirectoryName(sourceAuditCsv));
            await File.WriteAllTextAsync(sourceAuditCsv, AdvancedAuditCsvHeader, Encoding.UTF8);
        }

        return sourceAuditCsv;
    }

    public async Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password,
            IEnumerable<gpoPolicySetting> removedItems,
            IEnumerable<gpoPolicySetting> updatedItems,
            IEnumerable<gpoPolicySetting> createdItems)
    {
        // Exact runtime types are compared, so an instance of a subclass of a handled type does
        // not count as a match.
        if (
            !removedItems.Select(a => a.GetType()).Intersect(handledTypes).Any()
            && !createdItems.Select(a => a.GetType()).Intersect(handledTypes).Any()
            && !updatedItems.Select(a => a.GetType()).Intersect(handledTypes).Any())
        {
            _logger.Debug($"GPO Restore: no Audit settings");
            return false;
        }

        // All file access below runs under the given account, and the inner overload's result is
        // passed back unchanged.
        return await _runAsService.RunImpersonatedAsync(user, password, async () =>
        {
            _logger.Info($"Running under account {user}");
            _logger.Info($"Trying to access to SysVol on DC {sysvolPath}");
            // Fails with an exception, before anything is written, if the SYSVOL path cannot be
            // reached under this account.
            var attr = File.GetAttributes(sysvolPath);

            var sourceAuditCsv = await EnsureSysvolFilesAsync(sysvolPath);

            // A fresh GUID folder per call keeps concurrent restores from sharing temp files.
            var workDir = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"), Guid.NewGuid().ToString());

            Directory.CreateDirectory(workDir);
            File.Copy(sourceAuditCsv, Path.Combine(workDir, "audit.csv"), true);
            var targetAuditCsvPath = Path.Combine(workDir, "updated-audit.csv");
            // The inner overload disposes its reader and writer before returning, so the copy-back
            // below overwrites a closed file.
            var l = await RestoreGpoSettingsAsync(sourceAuditCsv, targetAuditCsvPath, removedItems, updatedItems, createdItems);
            File.Copy(targetAuditCsvPath, sourceAuditCsv, true);
            Directory.Delete(workDir, true);
            return l;
        });
    }

    public async Task<bool> RestoreGpoSettingsAsync(string inputFilePath, string targetFilePath,
            IEnumerable<gpoPolicySetting> removedItems,
            IEnumerable<gpoPolicySetting> updatedItems,
            IEnumerable<gpoPolicySetting> createdItems)
    {
        // True whenever any of the three sequences has any item, whatever its type.
        var anyNotHandled = removedItems.Any() || updatedItems.Any() || createdItems.Any();
        using var fileStream = new StreamReader(inputFilePath);
        using var targetStream = new StreamWriter(targetFilePath);

        // GUIDs match regardless of letter case; a GUID repeated within one list makes
        // ToDictionary throw.
        var deleted = removedItems.OfType<gpoAuditSetting>().ToDictionary(a => a.subcategoryGuid, a => a, StringComparer.OrdinalIgnoreCase);
        var updated = updatedItems.OfType<gpoAuditSetting>().ToDictionary(a => a.subcategoryGuid, a => a, StringComparer.OrdinalIgnoreCase);
        var created = createdItems.OfType<gpoAuditSetting>();
        // Keys such as "FileGlobalSacl" match the third column of SACL rows in the CSV.
        var deletedGlobalSacl = removedItems.OfType<gpoGlobalSaclSetting>().ToDictionary(a => $"{a.globalSaclType}GlobalSacl", a => a);
        var updatedGlobalSacl = updatedItems.OfType<gpoGlobalSaclSetting>().ToDictionary(a => $"{a.globalSaclType}GlobalSacl", a => a);
        var createdGlobalSacl = createdItems.OfType<gpoGlobalSaclSetting>().ToDictionary(a => $"{a.globalSaclType}GlobalSacl", a => a);
        // Holds the original SACL rows keyed by their third column; a second row with the same key
        // makes Add throw.
        var existingSacl = new Dictionary<string, string>();

        // The first line is treated as the header and copied as is; an empty input yields an
        // output with no header.
        var line = await fileStream.ReadLineAsync();
        if (line != null)
            await targetStream.WriteLineAsync(line);

        string subcategoryGuid = null;

        string formatted = null;
        // formatted starts each pass as the raw line, so rows that are neither deleted nor updated
        // are written unchanged.
        while ((line = formatted = await fileStream.ReadLineAsync()) is not null)
        {
            string[] parts;
            if (!TryParseLine(line, out parts))
                continue;

            // Index 2 is the Subcategory column, which SACL rows fill with their marker name.
            subcategoryGuid = parts[2];
            if (subcategoryGuid == "FileGlobalSacl" || subcategoryGuid == "RegistryGlobalSacl")
            {
                existingSacl.Add(subcategoryGuid, line);
                continue;
            }

            // Index 3, the Subcategory GUID column, is the key checked against the deleted and
            // updated items.
            var auditGuid = parts[3];

            if (deleted.ContainsKey(auditGuid))
            {
                // We want to delete this specific line, basically return to audit off default setting
                _logger.Debug($"GPO Audit CSV: deleted settings {line}");
                continue;
            }
            else if (updated.TryGetValue(auditGuid, out var updateAudit))
            {
                // Replace value for updated entries
                formatted = GetFormattedLine(updateAudit);
                _logger.Debug($"GPO Audit CSV: updating settings {formatted}");
            }
            if (formatted != null)
            {
                await targetStream.WriteLineAsync(formatted);
            }
        }

        // Created rows are appended after the existing rows, with no check for a GUID already
        // present.
        foreach (var addAudit in created)
        {
            await targetStream.WriteLineAsync(GetFormattedLine(addAudit));
        }

        // An original SACL row survives only if no removed, updated or created item uses its key;
        // a removed File SACL therefore drops the "FileGlobalSacl" row.
        foreach (var unChanged in existingSacl.Where(a => !updatedGlobalSacl.ContainsKey(a.Key) && !createdGlobalSacl.ContainsKey(a.Key) && !deletedGlobalSacl.ContainsKey(a.Key)))
        {
            await targetStream.WriteLineAsync(unChanged.Value);
        }

        foreach (var item in createdGlobalSacl.Union(updatedGlobalSacl))
        {
            await targetStream.WriteLineAsync(GetFormattedLine(item.Value));
        }

        return anyNotHandled;

        // The split is a plain comma split, so a field containing a comma yields more than seven
        // parts; such a row is skipped with no warning.
        bool TryParseLine(string str, out string[] parts)
        {
            parts = line.Split(",");
            if (parts.Length < 7)
            {
                _logger.Warn($"GPO Audit CSV: Invalid line {line}. Expected 7 parts");
            }

            return parts.Length == 7;
        }
    }

    /// <summary>
    /// Success and Failure combined map to "Success and Failure"; any other value yields null,
    /// which the interpolation writes as an empty field.
    /// </summary>
    internal static string GetString(auditSettingValue value) => value switch
    {
        auditSettingValue.NoAuditing => "No Auditing",
        auditSettingValue.Success => "Success",
        auditSettingValue.Failure => "Failure",
        auditSettingValue.Success | auditSettingValue.Failure => "Success and Failure",
        _ => null,
    };

    /// <summary>
    /// Machine Name and Exclusion Setting stay empty; the last column holds the enum's numeric
    /// value.
    /// </summary>
    internal static string GetFormattedLine(gpoAuditSetting val) =>
$",System,{val.name},{val.subcategoryGuid},{GetString(val.settingValue)},,{(int)val.settingValue}";

    /// <summary>
    /// Only the Subcategory marker and the Setting Value column, which holds the SDDL string, are
    /// filled.
    /// </summary>
    internal static string GetFormattedLine(gpoGlobalSaclSetting val) =>
$",,{val.globalSaclType}GlobalSacl,,,,{val.SDDL}";
}

/*
 * Restores security-related GPO settings by rewriting the GPO's gpttmpl.inf security template on
 * SYSVOL. The public entry point first checks whether any changed setting has a handled security
 * type. It then runs under the supplied credentials, makes sure the template exists, and streams
 * it line by line into an updated copy in a per-call temp folder before copying that copy back
 * over the original. Each INF section is routed to a handler from a shared dictionary, which can
 * rewrite or drop existing lines and add new lines at the end of its section. InitializeHandlers
 * must run before streaming, because the handlers carry the changed settings.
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
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class GpoSecurityRestoreService : IGpoSecurityRestoreService, IGpoSupportedTypesService
{
    /// <summary>
    /// Used two ways: as runtime types for gpoPolicySetting instances, and with a "microsoft.ad."
    /// prefix to match graph object type strings, e.g. gpoAuditPolicy becomes
    /// "microsoft.ad.gpoAuditPolicy".
    /// </summary>
    private static readonly Type[] handledTypes = new[]
    {
        typeof(gpoAccountPolicy),
        typeof(gpoSecurityOptions),
        typeof(gpoAuditPolicy),
        typeof(gpoUserRightsAssignmentPolicy),
        typeof(gpoEventLogPolicy),
        typeof(gpoRestrictedGroupPolicy),
        typeof(gpoSystemService),
        typeof(gpoSecurityRegistry),
        typeof(gpoSecurityFile)
    };
    private readonly ILog _logger;
    private readonly IRunAsService _runAsService;
    /// <summary>
    /// Relative to the GPO's SYSVOL folder passed to the entry point.
    /// </summary>
    private const string SecuritySettingInfPath = @"Machine\microsoft\windows nt\secedit\gpttmpl.inf";
    private const string SecuritySettingsInfHeader =
        "[Unicode]\r\nUnicode=yes\r\n[Version]\r\nsignature=\"$CHICAGO$\"\r\nRevision=1\r\n";

    public bool IsSupportedRestore(IEnumerable<GraphObject> gpoPolicySetting)
    {
        // False for null or empty input; true as soon as one object's type string matches a
        // prefixed handled type name.
        return gpoPolicySetting != null &&
               gpoPolicySetting.Select(a => a.GetObjectType())
                   .Intersect(handledTypes.Select(a => "microsoft.ad." + a.Name))
                   .Any();
    }

    public IEnumerable<Type> GetSupportedTypes()
    {
        return handledTypes;
    }

    public GpoSecurityRestoreService(log4net.ILog
        log, IRunAsService runAsService)
    {
        _logger = log;
        _runAsService = runAsService;
    }

    /// <summary>
    /// If the template is missing, creates its directories and writes only the Unicode/Version
    /// header, so the rewrite always has a file to read; returns the full path.
    /// </summary>
    private async Task<string> EnsureSysvolFilesAsync
        (string sysvolPath)
    {
        var sourceGptTmplInfo = Path.Combine(sysvolPath, SecuritySettingInfPath);
        if (!File.Exists(sourceGptTmplInfo))
        {
            _logger.Info("Creating " + sourceGptTmplInfo + " ");
            Directory.CreateDirectory(Path.GetDirectoryName(sourceGptTmplInfo));
            await File.WriteAllTextAsync(sourceGptTmplInfo, SecuritySettingsInfHeader, Encoding.Unicode);
        }

        return sourceGptTmplInfo;
    }

    public async Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password,
        IEnumerable<gpoPolicySetting> removedItems,
        IEnumerable<gpoPolicySetting> updatedItems, IEnumerable<gpoPolicySetting> createdItems)
    {
        // Matching compares exact runtime types, so a subclass of a handled type does not count;
        // when nothing matches, no impersonation or file access happens.
        if (!removedItems.Select(a => a.GetType()).Intersect(handledTypes)
                .Any() && !createdItems.Select(a => a.GetType()).Intersect(
                    handledTypes).Any() && !updatedItems.Select(a => a.GetType()).Intersect(
                    handledTypes).Any())
        {
            _logger.Debug("GPO Restore: no Security settings ");
            return false;
        }

        return await _runAsService.RunImpersonatedAsync(user, password, async () =>
        {
            _logger.Info($"GPO Restore: Running under account {user}");
            _logger.Info($"GPO Restore: Trying to access to SysVol on DC {sysvolPath}");
            // Throws if SYSVOL is unreachable under the impersonated account, which aborts before
            // anything is created or written.
            File.GetAttributes(sysvolPath);
            var sourceGptInf = await EnsureSysvolFilesAsync(sysvolPath);
            var defaultTempPath = Environment.ExpandEnvironmentVariables("%TEMP%");
            var workingTempPath = Path.Combine(defaultTempPath, Guid.NewGuid().ToString());
            Directory.CreateDirectory(workingTempPath);
            // Keeps a copy of the original template beside the output; the rewrite below still
            // reads the SYSVOL file itself.
            File.Copy(sourceGptInf, Path.Combine(workingTempPath, "gpttmpl.inf"), true);
            var targetGptInfPath = Path.Combine(workingTempPath, "updated-gpttmpl.inf");
            var rs = await RestoreGpoSettingsAsync(sourceGptInf, targetGptInfPath, removedItems, updatedItems,
                createdItems);
            // Runs only after the inner call returns, when its using declarations have closed and
            // flushed the writer.
            File.Copy(targetGptInfPath, sourceGptInf, true);
            return rs;
        });
    }

    public async Task<bool> RestoreGpoSettingsAsync
        (string localGptInfFilePath, string targetGptInfFilePath, IEnumerable<gpoPolicySetting> removedItems,
            IEnumerable<gpoPolicySetting> updatedItems, IEnumerable<gpoPolicySetting> createdItems)
    {
        // True whenever any collection is non-empty, whether or not its items have a handled type.
        var result = removedItems.Any() || updatedItems.Any() || createdItems.Any();
        InitializeHandlers(removedItems, updatedItems, createdItems);
        using var fileStream = new StreamReader(localGptInfFilePath, Encoding.Unicode, true);
        using var writer = new StreamWriter(targetGptInfFilePath, false, Encoding.Unicode);
        // Lines before the first section header pass through the default handler.
        ISectionHandler handler = DefaultHandler.Instance;
        var handledSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string inputLine;
        while ((inputLine = await fileStream.ReadLineAsync()) != null)
        {
            var targetLine = inputLine;
            if (TryParseSection(inputLine, out var section))
            {
                // Emits the previous section's pending additions before the new header, so new
                // entries land at the end of the section they belong to.
                foreach (var line in handler.GetNewLines())
                {
                    await writer.WriteLineAsync(line);
                }

                handler = GetUpdater(section);
                handledSections.Add(section);
            }
            else
            {
                // A null result from the handler drops the original line from the output.
                targetLine = handler?.UpdateLine(inputLine);
            }

            if (targetLine != null)
            {
                await writer.WriteLineAsync(targetLine);
            }
        }

        // The final section has no following header, so its additions are flushed at end of file.
        foreach (var line in handler.GetNewLines())
        {
            await writer.WriteLineAsync(line);
        }

        // Handlers whose section never appeared in the file get a fresh header followed by their
        // lines, but only if they produce any.
        foreach (var sect in handlers.Where(a => !handledSections.Contains(a.Key)))
        {
            var lines = sect.Value.GetNewLines();
            if (lines.Any())
            {
                await writer.WriteLineAsync("[" + sect.Key + "]");
                foreach (var line in lines)
                {
                    await writer.WriteLineAsync(line);
                }
            }
        }

        return result;
    }

    private bool TryParseSection
        (string line, out string sectionName)
    {
        sectionName = null;
        // Only a leading "[" marks a header; the name is the text between the first "[" and the
        // last "]", e.g. "[System Access]" gives "System Access".
        if (line.StartsWith("["))
        {
            var start = line.IndexOf('[');
            var end = line.LastIndexOf(']');
            sectionName = line.Substring(start + 1, end - start - 1);
            return true;
        }

        return false;
    }

    private ISectionHandler GetUpdater(string sectionName)
    {
        // A null or unregistered section name falls back to the default handler, so unknown
        // sections are handled like lines before the first header.
        return sectionName == null || !handlers.TryGetValue(sectionName, out var handler)
            ? DefaultHandler.Instance
            : handler;
    }

    /// <summary>
    /// Case-insensitive so section headers match regardless of casing; the dictionary is refilled
    /// on each restore call.
    /// </summary>
    private Dictionary<string, ISectionHandler> handlers =
        new(StringComparer.OrdinalIgnoreCase);

    private void InitializeHandlers(IEnumerable<gpoPolicySetting> removedItems, IEnumerable<gpoPolicySetting> updatedItems,
        IEnumerable<gpoPolicySetting> createdItems)
    {
        // Keys must equal the INF section header text.
        handlers["System Access"] = new SystemAccessUpdater();
        handlers["Kerberos Policy"] = new KerberosPolicyUpdater();
        handlers["Event Audit"] = new EventAuditUpdater();
        handlers["Privilege Rights"] = new PrivilegeRightsUpdater();
        handlers["System Log"] = new SystemLogUpdater();
        handlers["Security Log"] = new SecurityLogUpdater();
        handlers["Application Log"] = new ApplicationLogUpdater();
        handlers["Registry Values"] = new RegistryValuesUpdater();
        handlers["Group Membership"] = new GroupMembershipUpdater();
        handlers["Service General Setting"] = new ServiceGeneralSetting();
        handlers["Registry Keys"] = new RegistryKeysUpdater();
        handlers["File Security"] = new FileSecurityUpdater();
        // Every handler receives the same three collections.
        foreach (var sect in handlers)
        {
            sect.Value.SetPolicySettings(removedItems, updatedItems, createdItems);
        }
    }
}

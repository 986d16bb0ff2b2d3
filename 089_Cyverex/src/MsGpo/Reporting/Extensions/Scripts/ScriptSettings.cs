/*
 * Builds the scripts part of a policy report from scripts.ini and PSScripts.ini under the sysvol
 * path supplied by a dynamic context. For each file that exists, IniParser reads it, the two
 * sections matching the context's scope are picked, and each numbered CmdLine/Parameters key pair
 * becomes a ScriptSetting whose script file is gzip-compressed. The ScriptsConfig section sets the
 * PowerShell run order for the scope's start and end events. Malformed entries are logged and
 * rethrown as ReportingDataException, and most other failures are logged and wrapped with the file
 * path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Cyverex.ServiceManager.ActiveDirectory.Gpo;
using log4net;

namespace MsGpo.Reporting.Extensions.Scripts;

[XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Scripts", TypeName = "Scripts")]
public class ScriptSettings : GPOExtension
{
    /// <summary>
    /// Group 1 captures the digit run before "CmdLine", so "12CmdLine" gives order 12; ParamExpr
    /// does the same for "Parameters".
    /// </summary>
    private static readonly Regex CommandExpr = new("(?<1>\\d+)CmdLine");
    private static readonly Regex ParamExpr = new("(?<1>\\d+)Parameters");

    /// <summary>
    /// Appended to the sysvol path by plain concatenation, and the order matters: once the second
    /// entry is reached, psScript is set for every entry it yields.
    /// </summary>
    private static readonly string[] IniFiles = {@"\scripts\scripts.ini", @"\scripts\PSScripts.ini"};

    // map how to translate files content in keys in iniConfiguration
    private static readonly Dictionary<string, string[]> MapScripts = new()
    {
        {"User", new[] {"Logon", "Logoff"}},
        {"Machine", new[] {"Startup", "Shutdown"}}
    };

    /// <summary>
    /// Each list item is written as a separate Script element, not wrapped in a container element.
    /// </summary>
    [XmlElement("Script", typeof(ScriptSetting))]
    public List<ScriptSetting> Script { get; set; }

    public ScriptsConfig ScriptsConfig { get; set; }

    public override void Initialize(dynamic context, ILog logger)
    {
        InitializeGPO(context, logger);
    }

    //Sample configuration
    //==================================================
    // [Logon]
    // 0CmdLine = AnotherUserScript.cmd
    // 0Parameters = Parameters
    // 1CmdLine = UserScript.cmd
    // 1Parameters = Parameters
    //
    // [Logoff]
    // 0CmdLine = AnotherUserScript.cmd
    // 0Parameters = Parameters
    // 1CmdLine = UserScript.cmd
    // 1Parameters = Parameters
    //
    // [ScriptsConfig]
    // StartExecutePSFirst = true
    //
    // [Startup]
    // 0CmdLine = AnotherMachScript.cmd
    // 0Parameters = Parameters
    // 1CmdLine = MachScript.cmd
    // 1Parameters = Parameters
    //
    // [Shutdown]
    // 0CmdLine = AnotherMachScript.cmd
    // 0Parameters = Parameters
    // 1CmdLine = MachScript.cmd
    // 1Parameters = Parameters
    //==================================================
    private static PSRunOrder ConvertToRunOrder(string value)
    {
        // Case-insensitive, so "TRUE" gives RunPSFirst and "False" gives RunPSSecond, while any
        // other text, such as "yes", empty or null, gives PSNotConfigured.
        if (string.Compare(value, "true", StringComparison.OrdinalIgnoreCase) == 0)
            return PSRunOrder.RunPSFirst;
        if (string.Compare(value, "false", StringComparison.OrdinalIgnoreCase) == 0)
            return PSRunOrder.RunPSSecond;

        return PSRunOrder.PSNotConfigured;
    }

    private void InitializeGPO(dynamic context, ILog logger)
    {
        string sysvolPath = context.GetSysvolPath();
        dynamic scope = context.GetScope();
        ScriptsConfig = new ScriptsConfig();
        // Set only when the second INI file is reached, so entries from scripts.ini get false and
        // those from PSScripts.ini get true.
        bool psScript = false;

        // Entries from both files accumulate in this one list.
        Script = new List<ScriptSetting>();

        foreach (string iniFile in IniFiles)
        {
            string fullPathFileName = sysvolPath + iniFile;
            if (File.Exists(fullPathFileName))
            {
                if (iniFile == IniFiles[1])
                    psScript = true;
                IniParser parser = new(fullPathFileName);
                try
                {
                    // read configuration
                    SortedList sections = parser.Sections;
                    // scope.ToString() must be "User" or "Machine"; any other value throws
                    // KeyNotFoundException, which the general catch wraps as a file error.
                    string[] mapSections = MapScripts[scope.ToString()];
                    // Index 0 holds the start section (Logon or Startup) and index 1 the end
                    // section; a missing section leaves null, which the script loop later skips.
                    SortedList[] configurations = new SortedList[2];
                    for (int iMap = 0; iMap < configurations.Length; iMap++)
                    {
                        IniSection section = (IniSection) sections[mapSections[iMap]];
                        if (section != null) configurations[iMap] = section.GetKeyValueList();
                    }

                    // Each processed file resets its scope's two run orders, so a later file
                    // without a ScriptsConfig section overwrites earlier values with
                    // PSNotConfigured; the other scope's properties stay null.
                    if (scope.ToString() == "Machine")
                    {
                        ScriptsConfig.StartupPSRunOrder = PSRunOrder.PSNotConfigured;
                        ScriptsConfig.ShutdownPSRunOrder = PSRunOrder.PSNotConfigured;
                    }
                    else
                    {
                        ScriptsConfig.LogoffPSRunOrder = PSRunOrder.PSNotConfigured;
                        ScriptsConfig.LogonPSRunOrder = PSRunOrder.PSNotConfigured;
                    }

                    IniSection iniConfiguration = (IniSection) sections["ScriptsConfig"];
                    if (iniConfiguration != null)
                    {
                        SortedList iniCfg = iniConfiguration.GetKeyValueList();
                        for (int iConfig = 0; iConfig < iniCfg.Count; iConfig++)
                        {
                            string key = (string) iniCfg.GetKey(iConfig);
                            string value = (string) iniCfg.GetByIndex(iConfig);
                            // StartExecutePSFirst sets Startup for Machine and Logon for User;
                            // EndExecutePSFirst sets Shutdown or Logoff, and any other key is
                            // ignored.
                            if (string.Compare(key, "StartExecutePSFirst",
                                    StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                PSRunOrder psRunOrder = ConvertToRunOrder(value);
                                if (scope.ToString() == "Machine")
                                    ScriptsConfig.StartupPSRunOrder = psRunOrder;
                                else
                                    ScriptsConfig.LogonPSRunOrder = psRunOrder;
                            }
                            else if (string.Compare(key, "EndExecutePSFirst",
                                         StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                PSRunOrder psRunOrder = ConvertToRunOrder(value);
                                if (scope.ToString() == "Machine")
                                    ScriptsConfig.ShutdownPSRunOrder = psRunOrder;
                                else
                                    ScriptsConfig.LogoffPSRunOrder = psRunOrder;
                            }
                        }
                    }

                    for (int iScript = 0; iScript < configurations.Length; iScript++)
                    {
                        SortedList script = configurations[iScript];
                        if (script != null)
                        {
                            // The section name doubles as the enum name, parsed
                            // case-insensitively, so "Logoff" becomes ScriptType.Logoff.
                            ScriptType type = Enum.Parse<ScriptType>(mapSections[iScript], true);
                            // Reads keys two at a time by position, relying on the list's order
                            // putting each CmdLine key right before its Parameters key, as in
                            // 0CmdLine, 0Parameters, 1CmdLine; an odd trailing key is skipped.
                            for (int iValue = 0; iValue + 1 < script.Count; iValue += 2)
                            {
                                string keyCommand = (string) script.GetKey(iValue);
                                string keyParameter = (string) script.GetKey(iValue + 1);
                                Match commandMatch = CommandExpr.Match(keyCommand);
                                Match paramMatch = ParamExpr.Match(keyParameter);
                                if (!commandMatch.Success || !paramMatch.Success)
                                    throw new ReportingDataException("Errors.Extensions.Scripts.CorruptScriptValue");

                                uint order = Convert.ToUInt32(commandMatch.Groups[1].Value,
                                    CultureInfo.InvariantCulture);
                                // Both numbers must agree, so a "1CmdLine" paired with
                                // "2Parameters" is rejected; a digit run too large for uint throws
                                // OverflowException, which ends up wrapped as a general file
                                // error.
                                if (order != Convert.ToUInt32(paramMatch.Groups[1].Value,
                                        CultureInfo.InvariantCulture))
                                    throw new ReportingDataException("Errors.Extensions.Scripts.CorruptScriptValue");
                                string command = (string) script.GetByIndex(iValue);
                                string parameter = (string) script.GetByIndex(iValue + 1);
                                // Yields e.g. sysvol\Scripts\Logon\UserScript.cmd; if command is
                                // an absolute path, Path.Combine returns it and drops the earlier
                                // parts.
                                string scriptFilePath =
                                    Path.Combine(sysvolPath, "Scripts", type.ToString(), command);
                                // A null result still produces an entry, only without script data.
                                byte[] bytes = GetCompressedContent(scriptFilePath, logger);

                                Script.Add(new ScriptSetting(command,
                                    parameter, type, order, psScript, bytes));
                            }
                        }
                    }
                }
                catch (ReportingDataException ex)
                {
                    logger.Error(ex);
                    throw;
                }
                catch (Exception gex)
                {
                    // These two exception types propagate unwrapped; every other one is logged and
                    // wrapped with the INI file path.
                    if (gex is NullReferenceException or SEHException)
                        throw;
                    logger.Error(gex);
                    throw new ReportingDataException("Errors.Extensions.GeneralFileError", fullPathFileName, null,
                        gex);
                }
            }
        }
    }

    /// <summary>
    /// Any read or compression failure, including a missing file, is logged and turned into a null
    /// return instead of an exception.
    /// </summary>
    public byte[] GetCompressedContent(string scriptFilePath, ILog logger)
    {
        try
        {
            return Zip(File.ReadAllBytes(scriptFilePath));
        }
        catch (Exception ex)
        {
            logger.Error("Cannot get file " + scriptFilePath, ex);
        }

        return null;
    }

    public static byte[] Zip(byte[] bytes)
    {
        using MemoryStream inputMemory = new(bytes);
        using MemoryStream outputMemory = new();
        // The GZipStream must be disposed before ToArray so its final block and trailer are
        // written; that also closes outputMemory, but MemoryStream.ToArray still works on a closed
        // stream.
        using (GZipStream outputGzip = new(outputMemory, CompressionMode.Compress))
        {
            inputMemory.CopyTo(outputGzip);
        }

        // An empty input still yields a non-empty result holding the gzip header and trailer.
        return outputMemory.ToArray();
    }
}

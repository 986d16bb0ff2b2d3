/*
 * Holds one script entry of the scripts report: the command and parameters read from an INI
 * section, the section it came from, its numeric order, whether it came from PSScripts.ini, and
 * the gzip-compressed script file bytes, or null when the file could not be read.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.Scripts;

[XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Scripts")]
public class ScriptSetting : PolicySetting
{
    public string Command { get; set; }
    public string Parameters { get; set; }

    [XmlElement("Type")] public ScriptType Type { get; set; }
    public uint Order { get; set; }
    public bool PSScript { get; set; }

    public byte[] ScriptData { get; set; }

    /// <summary>
    /// XmlSerializer needs a public parameterless constructor, so this one must stay public even
    /// though the loader uses the internal one.
    /// </summary>
    public ScriptSetting()
    {
    }

    internal ScriptSetting(string command, string parameters, ScriptType type, uint order,
        bool psScript, byte[] scriptData)
    {
        Command = command;
        Parameters = parameters;
        Type = type;
        Order = order;
        PSScript = psScript;
        ScriptData = scriptData;
    }
}

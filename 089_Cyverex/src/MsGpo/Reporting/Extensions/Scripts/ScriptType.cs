/*
 * Serialized by member name in the Scripts namespace; None is 0, the default of any unset field.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.Scripts;

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/Scripts")]
public enum ScriptType {
    None,
    Logon,
    Logoff,
    Startup,
    Shutdown,
}

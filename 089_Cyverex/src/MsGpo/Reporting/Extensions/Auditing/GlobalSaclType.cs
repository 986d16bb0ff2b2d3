/*
 * Read and written by member name in the Auditing settings XML namespace; File is 0, the default.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.Auditing;

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/Auditing")]
public enum GlobalSaclType {
    File,
    Registry,
}

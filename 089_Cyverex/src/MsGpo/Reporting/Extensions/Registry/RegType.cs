/*
 * Each member has a fixed integer, so (RegType)7 is MultiString, while (RegType)3 names no member;
 * IncludeInSchema=false leaves the type out of generated schemas.
 */
using System.Xml.Serialization;
using System;

namespace MsGpo.Reporting.Extensions.Registry;

[System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false, Namespace="http://www.microsoft.com/GroupPolicy/Settings/Registry")]
public enum RegType {
    None = 0,
    String = 1,
    ExpString = 2,
    Number = 4,
    MultiString = 7,
    LongNumber = 11,
    Unknown = 37,
}

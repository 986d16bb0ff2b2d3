/*
 * Five license kinds. Their XML form is the digits 0 to 4, while GetHashData hashes the member
 * name.
 */
using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Licensing.License
{
    public enum LicenseType
    {
        [XmlEnum("0")]
        Unknown,

        [XmlEnum("1")]
        Freeware,

        [XmlEnum("2")]
        Trial,

        [XmlEnum("3")]
        Perpetual,

        [XmlEnum("4")]
        TimeLimited
    }
}

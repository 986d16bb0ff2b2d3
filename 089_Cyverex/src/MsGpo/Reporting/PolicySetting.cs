using System.Xml.Serialization;

namespace MsGpo.Reporting
{
    /// <summary>
    /// Base of every setting an extension reports. The derived classes hold the setting data; the
    /// copy constructor lets a typed setting be built from the raw registry setting it was read
    /// from.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types")]
    public abstract class PolicySetting
    {
        /// <summary>
        /// Parameterless constructor required by XmlSerializer.
        /// </summary>
        protected PolicySetting()
        {
        }

        /// <summary>
        /// The base holds no data of its own, so nothing of the source is copied here.
        /// </summary>
        protected PolicySetting(PolicySetting source)
        {
        }
    }
}

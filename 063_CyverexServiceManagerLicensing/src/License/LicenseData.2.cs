/*
 * Holds license fields that XmlSerializer maps to XML elements, plus a list of LicParam pairs.
 * Most fields feed GetHashData, so a change after hashing or signing makes CheckHash fail.
 */
using System;
using MoreLinq;
using System.Xml.Serialization;
using System.Xml.Schema;
using Sec = System.Security.Cryptography;

namespace Cyverex.ServiceManager.Licensing.License
{
    [Serializable]
    public class LicenseData
    {
        /// <summary>
        /// Concatenated string of all license accounts
        /// </summary>
        [XmlElement("ProductAccounts")]
        public string Accounts { set; get; }

        [XmlArray("Params")]
        [XmlArrayItem("Param")]
        public LicParam[] Params { set; get; }

        [XmlElement]
        public string IssuedOn { set; get; }

        /// <summary>
        /// Because it is XmlIgnore, a deserialized object has this null, and CheckHash then checks
        /// Key with DSA.
        /// </summary>
        [XmlIgnore]
        public byte[] TrialHash { set; get; }

        [XmlElement]
        public LicenseType LicType { set; get; }

        [XmlElement]
        public string Expiration { set; get; }

        /// <summary>
        /// Signature that CheckHash verifies over the GetHashData text.
        /// </summary>
        [XmlElement]
        public byte[] Key { set; get; }

        [XmlElement]
        public string Product { set; get; }

        [XmlElement]
        public string IssuedTo { set; get; }

        /// <summary>
        /// Supervisor users
        /// </summary>
        [XmlElement]
        public int UsersCount { set; get; }

        /// <summary>
        /// Non-supervisor users
        /// </summary>
        [XmlElement]
        public int NonHybridUsersCount { set; get; }

        [XmlElement]
        public string Version { set; get; }

        [XmlElement]
        public bool DesignMode { set; get; }
    }

        /// <summary>
        /// In the long hash layout each pair adds Key then Value, in array order.
        /// </summary>
        [Serializable]
    public class LicParam
    {
        [XmlElement]
        public string Key { get; set; }

        [XmlElement]
        public string Value { get; set; }
    }
}

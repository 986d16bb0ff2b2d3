namespace Cyverex.License {
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Enum LicenseType.
    /// </summary>
    public enum LicenseType {
        /// <summary>
        /// The unknown
        /// </summary>
        Unknown,

        /// <summary>
        /// The freeware
        /// </summary>
        Freeware,

        /// <summary>
        /// The trial
        /// </summary>
        Trial,

        /// <summary>
        /// The permanent
        /// </summary>
        Perpetual,

        /// <summary>
        /// The time limited
        /// </summary>
        TimeLimited,

        Free = Freeware,

        /// <summary>
        /// A purchased key with an expiry date, as the policy manager service's licences name it
        /// </summary>
        FullKeyTimeLimited = 5,

        /// <summary>
        /// A purchased key with no expiry, as the policy manager service's licences name it
        /// </summary>
        FullKeyUnlimited = 6,

        /// <summary>
        /// A licence issued for a service rather than for the product's users; the policy manager service does not
        /// count it as a licensed Office 365 extension
        /// </summary>
        LicenseForService = 7
    }

    /// <summary>
    /// Class LicenseData.
    /// </summary>
    public class LicenseData {
        /// <summary>
        /// Gets or sets the product.
        /// </summary>
        /// <value>The product.</value>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the license type.
        /// </summary>
        /// <value>The license type.</value>
        public LicenseType LicType { get; set; }

        /// <summary>
        /// Gets or sets the expiration.
        /// </summary>
        /// <value>The expiration.</value>
        public string Expiration { get; set; }

        /// <summary>
        /// Gets or sets the users count.
        /// </summary>
        /// <value>The users count.</value>
        public int UsersCount { get; set; }

        public int NonHybridUsersCount { get; set; }

        /// <summary>
        /// Gets or sets the issued on.
        /// </summary>
        /// <value>The issued on.</value>
        public string IssuedOn { get; set; }

        /// <summary>
        /// Gets or sets the issued to.
        /// </summary>
        /// <value>The issued to.</value>
        public string IssuedTo { get; set; }

        /// <summary>
        /// Gets or sets the params.
        /// </summary>
        /// <value>The params.</value>
        [XmlArray("Additional")]
        [XmlArrayItem("Data")]
        public LicParam[] Params;

        /// <summary>
        /// Gets or sets the design mode.
        /// </summary>
        /// <value>The design mode.</value>
        public int DesignMode { get; set; }

        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>The key.</value>
        public byte[] Key { get; set; }

        public byte[] TrialHash { get; set; }

        /// <summary>
        /// Gets the src hash code.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetSrcHashCode() {
            if (!string.IsNullOrWhiteSpace(this.Product)) {
                if(this.Product.StartsWith("Daltator Guardian |") || this.Product.StartsWith("Daltator |")) {
                    return this.GetSrcHashCodeEx();
                }
            }

            return string.Format("{0}{1}{2}{3}{4}{5}", this.Version, this.LicType,
                                 this.UsersCount.ToString(CultureInfo.InvariantCulture), this.Expiration, this.Product,
                                 this.IssuedTo).Substring(0,
                                                          Math.Min(
                                                              string.Format("{0}{1}{2}{3}{4}{5}", this.Version, this.LicType,
                                 this.UsersCount.ToString(CultureInfo.InvariantCulture), this.Expiration, this.Product,
                                 this.IssuedTo).Length, 70));
        }

        private string GetSrcHashCodeEx() {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.Product);
            sb.Append(this.Version);
            sb.Append(this.LicType.ToString());
            sb.Append(this.UsersCount.ToString(CultureInfo.InvariantCulture));
            sb.Append("!");
            sb.Append(this.NonHybridUsersCount.ToString(CultureInfo.InvariantCulture));
            sb.Append("!");
            sb.Append(this.Expiration);
            sb.Append(this.IssuedOn);
            sb.Append(this.IssuedTo);
            sb.Append(this.DesignMode.ToString(CultureInfo.InvariantCulture));
            if (this.Params != null && this.Params.Length > 0) {
                foreach (LicParam prm in this.Params) {
                    sb.Append(prm.Key + prm.Value);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Saves to file.
        /// </summary>
        /// <param name="strFile">The string file.</param>
        public void SaveToFile(string strFile) {
            var ser = new XmlSerializer(typeof (LicenseData));
            StringBuilder str = new StringBuilder();
            str.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;
            xmlWriterSettings.OmitXmlDeclaration = true;
            using (XmlWriter xw = XmlWriter.Create(str, xmlWriterSettings)) {
                ser.Serialize(xw, this);
            }

            string strxml = str.ToString();
            strxml = strxml.Replace("<DesignMode>0</DesignMode>", "");

            using (var file = new StreamWriter(strFile, false, Encoding.UTF8)) {
                file.Write(strxml);
                file.Close();
            }
        }

        /// <summary>
        /// Converts to xml.
        /// </summary>
        /// <returns>System.String.</returns>
        public string ToXML() {
            var ser = new XmlSerializer(typeof (LicenseData));
            StringBuilder str = new StringBuilder();
           
            str.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            var xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;
            xmlWriterSettings.OmitXmlDeclaration = true;
            using (XmlWriter xw = XmlWriter.Create(str, xmlWriterSettings)) {
                ser.Serialize(xw, this);
            }

            return str.ToString();
        }

        /// <summary>
        /// Froms the XML.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>LicenseData.</returns>
        public static LicenseData FromXml(string data) {
            var ser = new XmlSerializer(typeof (LicenseData));
            LicenseData outdata;
            using (var stream = new XmlTextReader(new StringReader(data)) { XmlResolver = null }) {
                outdata = (LicenseData) ser.Deserialize(stream);
            }

            return outdata;
        }
    }


}

/*
 * Holds one phase 1 cryptographic suite: skip-version text plus key exchange, encryption and hash
 * enum values. FirewallEnum maps these enum types to and from display text such as "DH2048" or
 * "AES-256".
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityPhase1CryptographicSuite
	{
		private string skipVersionField;

		/// <summary>
		/// These enum fields have no Specified flags, so a field that is never set holds its enum's
		/// zero value.
		/// </summary>
		private KeyExchangeAlgorithm keyExchangeField;

		private EncryptionAlgorithm encryptionField;

		private HashAlgorithm hashField;

		/// <remarks/>
		public string SkipVersion
		{
			get { return skipVersionField; }
			set { skipVersionField = value; }
		}

		/// <remarks/>
		public KeyExchangeAlgorithm KeyExchange
		{
			get { return keyExchangeField; }
			set { keyExchangeField = value; }
		}

		/// <remarks/>
		public EncryptionAlgorithm Encryption
		{
			get { return encryptionField; }
			set { encryptionField = value; }
		}

		/// <remarks/>
		public HashAlgorithm Hash
		{
			get { return hashField; }
			set { hashField = value; }
		}
	}
}

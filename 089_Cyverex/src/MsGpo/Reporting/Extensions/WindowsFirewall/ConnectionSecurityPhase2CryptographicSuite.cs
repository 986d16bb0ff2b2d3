/*
 * Holds one phase 2 cryptographic suite: protocol, encryption, separate AH and ESP hash choices,
 * and two lifetime limits kept as text. None of its members has a Specified flag, so an enum that
 * is never set reads back as its zero value.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityPhase2CryptographicSuite
	{
		private string skipVersionField;

		private Protocol protocolField;

		private EncryptionAlgorithm encryptionField;

		/// <summary>
		/// AH and ESP hashes use different enum types because their allowed values differ. In
		/// FirewallEnum, only the ESP table includes the AES-GCM names.
		/// </summary>
		private AHHashAlgorithm ahHashField;

		private ESPHashAlgorithm espHashField;

		/// <summary>
		/// Both timeouts are plain strings; nothing here checks that they are numeric or in range.
		/// </summary>
		private string timeoutMinutesField;

		private string timeoutKBytesField;

		/// <remarks/>
		public string SkipVersion
		{
			get { return skipVersionField; }
			set { skipVersionField = value; }
		}

		/// <remarks/>
		public Protocol Protocol
		{
			get { return protocolField; }
			set { protocolField = value; }
		}

		/// <remarks/>
		public EncryptionAlgorithm Encryption
		{
			get { return encryptionField; }
			set { encryptionField = value; }
		}

		/// <remarks/>
		public AHHashAlgorithm AHHash
		{
			get { return ahHashField; }
			set { ahHashField = value; }
		}

		/// <remarks/>
		public ESPHashAlgorithm ESPHash
		{
			get { return espHashField; }
			set { espHashField = value; }
		}

		/// <remarks/>
		public string TimeoutMinutes
		{
			get { return timeoutMinutesField; }
			set { timeoutMinutesField = value; }
		}

		/// <remarks/>
		public string TimeoutKBytes
		{
			get { return timeoutKBytesField; }
			set { timeoutKBytesField = value; }
		}
	}
}

/*
 * Describes a phase 1 cryptographic set as a PolicySetting. It holds identifying text, an optional
 * DoNotSkipDH flag, two timeout values kept as text and an ordered list of
 * ConnectionSecurityPhase1CryptographicSuite entries. XmlSerializer creates it through the
 * parameterless constructor and fills it by element name. DoNotSkipDH follows the XSpecified
 * convention, so it is written only while its Specified flag is true.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityPhase1CryptographicSet : PolicySetting
	{
		private string guidField;
		private string versionField;
		private string nameField;
		private string descriptionField;
		private string embedCtxtField;
		/// <summary>
		/// Paired with doNotSkipDHFieldSpecified. A false here is ambiguous until that flag says
		/// whether the element was present.
		/// </summary>
		private bool doNotSkipDHField;
		private bool doNotSkipDHFieldSpecified;
		/// <summary>
		/// Timeouts stay as strings, so this class does no numeric parsing or range check. An empty
		/// or non-numeric value is kept as it is.
		/// </summary>
		private string timeoutMinutesField;
		private string timeoutSessionsField;
		/// <summary>
		/// Suites are read as repeated Phase1CryptoSuites elements with no wrapper. The field is
		/// null until assigned.
		/// </summary>
		private Collection<ConnectionSecurityPhase1CryptographicSuite> phase1CryptoSuitesField;

		/// <remarks/>
		public string GUID
		{
			get { return guidField; }
			set { guidField = value; }
		}

		/// <remarks/>
		public string Version
		{
			get { return versionField; }
			set { versionField = value; }
		}

		/// <remarks/>
		public string Name
		{
			get { return nameField; }
			set { nameField = value; }
		}

		/// <remarks/>
		public string Description
		{
			get { return descriptionField; }
			set { descriptionField = value; }
		}

		/// <remarks/>
		public string EmbedCtxt
		{
			get { return embedCtxtField; }
			set { embedCtxtField = value; }
		}

		/// <remarks/>
		public bool DoNotSkipDH
		{
			get { return doNotSkipDHField; }
			set 
			{
				doNotSkipDHField = value; 
				// Every assignment, false included, marks the value as present.
				doNotSkipDHFieldSpecified = true;
			}
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DoNotSkipDHSpecified
		{
			// XmlIgnore excludes this from the XML. Set it to false to omit DoNotSkipDH when
			// writing.
			get { return doNotSkipDHFieldSpecified; }
			set { doNotSkipDHFieldSpecified = value; }
		}

		/// <remarks/>
		public string TimeoutMinutes
		{
			get { return timeoutMinutesField; }
			set { timeoutMinutesField = value; }
		}

		/// <remarks/>
		public string TimeoutSessions
		{
			get { return timeoutSessionsField; }
			set { timeoutSessionsField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Phase1CryptoSuites")]
		public Collection<ConnectionSecurityPhase1CryptographicSuite> Phase1CryptoSuites
		{
			get { return phase1CryptoSuitesField; }
			set { phase1CryptoSuitesField = value; }
		}

		public ConnectionSecurityPhase1CryptographicSet() { }

		public ConnectionSecurityPhase1CryptographicSet(PolicySetting regSetting) : base(regSetting) { }
	}
}

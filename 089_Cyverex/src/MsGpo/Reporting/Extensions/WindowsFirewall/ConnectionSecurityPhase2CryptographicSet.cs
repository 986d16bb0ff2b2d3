/*
 * Describes a phase 2 cryptographic set as a PolicySetting. It holds identifying text, an optional
 * PFS value and an ordered list of ConnectionSecurityPhase2CryptographicSuite entries.
 * XmlSerializer builds it through the parameterless constructor. PFS uses the XSpecified
 * convention, so an enum left at its zero value is not mistaken for a configured one.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityPhase2CryptographicSet:
		PolicySetting
	{
		private string guidField;

		private string versionField;

		private string nameField;

		private string descriptionField;

		private string embedCtxtField;

		/// <summary>
		/// pfsField has meaning only while pfsFieldSpecified is true; otherwise it holds the zero
		/// value of PerfectForwardSecrecy.
		/// </summary>
		private PerfectForwardSecrecy pfsField;

		private bool pfsFieldSpecified;

		/// <summary>
		/// Suites map to repeated Phase2CryptoSuites elements without a wrapper. The field is null
		/// until assigned.
		/// </summary>
		private Collection<ConnectionSecurityPhase2CryptographicSuite> phase2CryptoSuitesField;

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
		public PerfectForwardSecrecy PFS
		{
			get { return pfsField; }
			set 
			{ 
				pfsField = value;
				// Assigning PFS always marks it present, whatever value is given.
				pfsFieldSpecified = true;
			}
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool PFSSpecified
		{
			// XmlIgnore hides this from the XML. Clearing it omits PFS on output while the stored
			// value stays.
			get { return pfsFieldSpecified; }
			set { pfsFieldSpecified = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Phase2CryptoSuites")]
		public Collection<ConnectionSecurityPhase2CryptographicSuite> Phase2CryptoSuites
		{
			get { return phase2CryptoSuitesField; }
			set { phase2CryptoSuitesField = value; }
		}

		public ConnectionSecurityPhase2CryptographicSet() { }

		public ConnectionSecurityPhase2CryptographicSet(PolicySetting regSetting) : base(regSetting) { }
	}
}

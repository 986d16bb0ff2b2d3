/*
 * Describes one named authentication set from the Windows Firewall group policy settings XML as a
 * PolicySetting. It holds identifying text fields and an ordered list of
 * ConnectionSecurityAuthenticationSuite entries. XmlSerializer creates it through the
 * parameterless constructor and fills the public properties by element name in the namespace on
 * the type attribute. The other constructor starts from an existing PolicySetting instead.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityAuthenticationSet : PolicySetting
	{
		private string guidField;
		private string versionField;
		private string nameField;
		private string descriptionField;
		private string embedCtxtField;
		/// <summary>
		/// XmlElement on the property makes each suite a repeated sibling AuthenticationSuites
		/// element with no wrapping element. The field stays null until it is assigned.
		/// </summary>
		private Collection<ConnectionSecurityAuthenticationSuite> authenticationSuitesField;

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
		[System.Xml.Serialization.XmlElementAttribute("AuthenticationSuites")]
		public Collection<ConnectionSecurityAuthenticationSuite> AuthenticationSuites
		{
			get { return authenticationSuitesField; }
			set { authenticationSuitesField = value; }
		}

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create instances while
		/// reading.
		/// </summary>
		public ConnectionSecurityAuthenticationSet() { }

		/// <summary>
		/// The PolicySetting constructor decides what is carried over from regSetting.
		/// </summary>
		public ConnectionSecurityAuthenticationSet(PolicySetting regSetting) : base(regSetting) { }
	}
}

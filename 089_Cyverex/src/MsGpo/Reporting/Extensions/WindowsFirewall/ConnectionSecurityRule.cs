/*
 * Describes one connection security rule as a PolicySetting, as read from the Windows Firewall
 * group policy settings XML. Most members are plain element values. List-valued members carry
 * XmlElement, so each entry is a repeated sibling element. Active uses the XSpecified convention
 * to tell an explicit false from an absent value. The rule names its authentication and crypto
 * sets only by text and holds no objects of the set types.
 */
using System;
using System.Collections.ObjectModel;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityRule:
		PolicySetting
	{
		private string versionField;

		/// <summary>
		/// Action is an enum with no Specified flag, so a rule whose Action was never set reads as
		/// the enum's zero value.
		/// </summary>
		private ConnectionSecurityRuleAction actionField;

		private string nameField;

		/// <summary>
		/// IF, IFType and Profile are lists. Each stays null, not empty, until assigned, so callers
		/// must check for null before iterating.
		/// </summary>
		private Collection<string> ifField;

		private Collection<InterfaceType> ifTypeField;

		private Collection<FirewallProfile> profileField;

		/// <summary>
		/// The four EP collections and the two port collections each map to repeated elements named
		/// in their XmlElement attributes, and entries keep the order in which they were added.
		/// </summary>
		private Collection<string> ep1_4Field;

		private Collection<string> ep1_6Field;

		private Collection<string> ep2_4Field;

		private Collection<string> ep2_6Field;

		/// <summary>
		/// Protocol is free text here, unlike the Protocol enum used by
		/// ConnectionSecurityPhase2CryptographicSuite, so its values do not pass through
		/// FirewallEnum.
		/// </summary>
		private string protocolField;

		private Collection<string> ep1PortField;

		private Collection<string> ep2PortField;

		/// <summary>
		/// Auth1Set, Auth2Set and Crypto2Set are stored as strings, not as
		/// ConnectionSecurityAuthenticationSet or ConnectionSecurityPhase2CryptographicSet objects.
		/// The caller must relate them to a set.
		/// </summary>
		private string auth1SetField;

		private string auth2SetField;

		private string crypto2SetField;

		/// <summary>
		/// Each tunnel value is a single string, not a list like EP1_4 or EP2_4.
		/// </summary>
		private string rTunnel4Field;

		private string rTunnel6Field;

		private string lTunnel4Field;

		private string lTunnel6Field;

		private string descField;

		/// <summary>
		/// Paired with activeFieldSpecified: false here means inactive only when that flag is true.
		/// </summary>
		private bool activeField;

		private bool activeFieldSpecified;

		private string embedCtxtField;

		private Collection<string> platformField;

		/// <remarks/>
		public string Id
		{
			// Id and RawRuleText carry no XmlIgnore, so XmlSerializer treats them like the other
			// elements. The explicit null initializer matches the default.
			get;
			set;
		} = null;

		/// <remarks/>
		public string RawRuleText
		{
			get;
			set;
		} = null;

		/// <remarks/>
		public string Version
		{
			get { return versionField; }
			set { versionField = value; }
		}

		/// <remarks/>
		public ConnectionSecurityRuleAction Action
		{
			get { return actionField; }
			set { actionField = value; }
		}

		/// <remarks/>
		public string Name
		{
			get { return nameField; }
			set { nameField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("IF")]
		public Collection<string> IF
		{
			get { return ifField; }
			set { ifField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("IFType")]
		public Collection<InterfaceType> IFType
		{
			get { return ifTypeField; }
			set { ifTypeField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Profile")]
		public Collection<FirewallProfile> Profile
		{
			get { return profileField; }
			set { profileField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("EP1_4")]
		public Collection<string> EP1_4
		{
			get { return ep1_4Field; }
			set { ep1_4Field = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("EP1_6")]
		public Collection<string> EP1_6
		{
			get { return ep1_6Field; }
			set { ep1_6Field = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("EP2_4")]
		public Collection<string> EP2_4
		{
			get { return ep2_4Field; }
			set { ep2_4Field = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("EP2_6")]
		public Collection<string> EP2_6
		{
			get { return ep2_6Field; }
			set { ep2_6Field = value; }
		}

		/// <remarks/>
		public string Protocol
		{
			get { return protocolField; }
			set { protocolField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("EP1Port")]
		public Collection<string> EP1Port
		{
			get { return ep1PortField; }
			set { ep1PortField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("EP2Port")]
		public Collection<string> EP2Port
		{
			get { return ep2PortField; }
			set { ep2PortField = value; }
		}

		/// <remarks/>
		public string Auth1Set
		{
			get { return auth1SetField; }
			set { auth1SetField = value; }
		}

		/// <remarks/>
		public string Auth2Set
		{
			get { return auth2SetField; }
			set { auth2SetField = value; }
		}

		/// <remarks/>
		public string Crypto2Set
		{
			get { return crypto2SetField; }
			set { crypto2SetField = value; }
		}

		/// <remarks/>
		public string RTunnel4
		{
			get { return rTunnel4Field; }
			set { rTunnel4Field = value; }
		}

		/// <remarks/>
		public string RTunnel6
		{
			get { return rTunnel6Field; }
			set { rTunnel6Field = value; }
		}

		/// <remarks/>
		public string LTunnel4
		{
			get { return lTunnel4Field; }
			set { lTunnel4Field = value; }
		}

		/// <remarks/>
		public string LTunnel6
		{
			get { return lTunnel6Field; }
			set { lTunnel6Field = value; }
		}

		/// <remarks/>
		public string Desc
		{
			get { return descField; }
			set { descField = value; }
		}

		/// <remarks/>
		public bool Active
		{
			get { return activeField; }
			set 
			{ 
				activeField = value;
				// Any assignment marks Active as present, so a value set in code is written even
				// when it is false.
				activeFieldSpecified = true;
			}
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool ActiveSpecified
		{
			// XmlIgnore keeps this flag out of the XML. Clearing it omits Active on output.
			get { return activeFieldSpecified; }
			set { activeFieldSpecified = value; }
		}

		/// <remarks/>
		public string EmbedCtxt
		{
			get { return embedCtxtField; }
			set { embedCtxtField = value; }
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Platform")]
		public Collection<string> Platform
		{
			get { return platformField; }
			set { platformField = value; }
		}

		/// <summary>
		/// Parameterless constructor required by XmlSerializer.
		/// </summary>
		public ConnectionSecurityRule() { }

		/// <summary>
		/// The PolicySetting constructor decides what is taken from regSetting. None of this
		/// class's own fields are set here.
		/// </summary>
		public ConnectionSecurityRule(PolicySetting regSetting) : base(regSetting) { }
	}
}

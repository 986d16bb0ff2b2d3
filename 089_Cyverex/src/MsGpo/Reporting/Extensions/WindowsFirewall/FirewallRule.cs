/*
 * Describes one firewall rule as a PolicySetting, with every member an auto-property. Lists such
 * as IF, LA4 or RPort map to repeated XML elements without a wrapper. Active, LSM, Edge and
 * Security are nullable, so null means the value was not given, which is separate from false or
 * any enum value. Id and RawRuleText sit beside the XML-mapped members and start as null.
 */
using System;
using System.Collections.ObjectModel;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class FirewallRule:
		PolicySetting
	{
		/// <remarks/>
		public string Id
		{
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
			get;
			set;
		}

		/// <remarks/>
		public FirewallRuleAction Action
		{
			// Action and Dir are non-nullable enums, so when not set they hold their zero value
			// rather than null.
			get;
			set;
		}

		/// <remarks/>
		public string Name
		{
			get;
			set;
		}

		/// <remarks/>
		public TrafficDirection Dir
		{
			get;
			set;
		}

		/// <remarks/>
		public string App
		{
			get;
			set;
		}

		/// <remarks/>
		public string Svc
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("IF")]
		public Collection<string> IF
		{
			// Each collection property stays null until assigned, so callers must check for null
			// before iterating.
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("IFType")]
		public Collection<InterfaceType> IFType
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Profile")]
		public Collection<FirewallProfile> Profile
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("LA4")]
		public Collection<string> LA4
		{
			// LA4, LA6, RA4 and RA6 keep their entries as raw strings; nothing here parses or
			// validates them.
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("LA6")]
		public Collection<string> LA6
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("RA4")]
		public Collection<string> RA4
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("RA6")]
		public Collection<string> RA6
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("LPort")]
		public Collection<string> LPort
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("RPort")]
		public Collection<string> RPort
		{
			get;
			set;
		}

		/// <remarks/>
		public string Protocol
		{
			// Free text, not the Protocol enum used by the phase 2 suite.
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("ICMP4")]
		public Collection<string> ICMP4
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("ICMP6")]
		public Collection<string> ICMP6
		{
			get;
			set;
		}

		/// <remarks/>
		public string Desc
		{
			get;
			set;
		}

		/// <remarks/>
		public Boolean? Active
		{
			// Nullable instead of the XSpecified pair that ConnectionSecurityRule uses for Active;
			// null stands for absent.
			get;
			set;
		}

		/// <remarks/>
		public Boolean? LSM
		{
			get;
			set;
		}

		/// <remarks/>
		public Boolean? Edge
		{
			get;
			set;
		}

		/// <remarks/>
		public string EmbedCtxt
		{
			get;
			set;
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Platform")]
		public Collection<string> Platform
		{
			get;
			set;
		}

		/// <remarks/>
		public string RMAuth
		{
			// RMAuth and RUAuth are stored as text, and nothing here interprets them.
			get;
			set;
		}

		/// <remarks/>
		public string RUAuth
		{
			get;
			set;
		}

		/// <remarks/>
		public SecurityLevel? Security
		{
			get;
			set;
		}

		/// <summary>
		/// Parameterless constructor required by XmlSerializer.
		/// </summary>
		public FirewallRule() { }

		/// <summary>
		/// The PolicySetting constructor decides what is copied from regSetting.
		/// </summary>
		public FirewallRule(PolicySetting regSetting) : base(regSetting) { }

	}
}

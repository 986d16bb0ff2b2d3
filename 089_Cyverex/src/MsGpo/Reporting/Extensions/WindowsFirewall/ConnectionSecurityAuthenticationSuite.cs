/*
 * Holds one authentication suite from a set: a method, some text fields and three Boolean flags.
 * Each Boolean follows XmlSerializer's XSpecified convention, so a flag that was never set can be
 * told apart from an explicit false and is left out of written XML. Assigning a flag through its
 * property also sets the matching Specified field, so callers need not set both.
 */
using System;
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class ConnectionSecurityAuthenticationSuite
	{
		private string skipVersionField;

		private ConnectionSecurityAuthenticationSuiteMethod methodField;

		private string caNameField;

		private string shKeyField;

		/// <summary>
		/// Value and Specified fields work as pairs. The Specified field decides whether the value
		/// counts as present, because a Boolean alone defaults to false.
		/// </summary>
		private Boolean certAccountMappingField;

		private bool certAccountMappingFieldSpecified;

		private Boolean excludeCANameField;

		private bool excludeCANameFieldSpecified;

		private Boolean healthCertField;

		private bool healthCertFieldSpecified;

		/// <remarks/>
		public string SkipVersion
		{
			get { return skipVersionField; }
			set { skipVersionField = value; }
		}

		/// <remarks/>
		public ConnectionSecurityAuthenticationSuiteMethod Method
		{
			get { return methodField; }
			set { methodField = value; }
		}

		/// <remarks/>
		public string CAName
		{
			get { return caNameField; }
			set { caNameField = value; }
		}

		/// <remarks/>
		public string SHKey
		{
			get { return shKeyField; }
			set { shKeyField = value; }
		}

		/// <remarks/>
		public Boolean CertAccountMapping
		{
			get { return certAccountMappingField; }
			set 
			{ 
				// Setting Specified here means any assignment, including false, marks the flag as
				// present.
				certAccountMappingField = value;
				certAccountMappingFieldSpecified = true;
			}
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool CertAccountMappingSpecified
		{
			// XmlIgnore keeps this flag out of the XML. Clearing it after assigning
			// CertAccountMapping drops that value from serialized output without changing the
			// stored Boolean.
			get { return certAccountMappingFieldSpecified; }
			set { certAccountMappingFieldSpecified = value; }
		}

		/// <remarks/>
		public Boolean ExcludeCAName
		{
			get { return excludeCANameField; }
			set 
			{ 
				// Same pairing as CertAccountMapping: every assignment marks the flag present.
				excludeCANameField = value;
				excludeCANameFieldSpecified = true;
			}
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool ExcludeCANameSpecified
		{
			get { return excludeCANameFieldSpecified; }
			set { excludeCANameFieldSpecified = value; }
		}

		/// <remarks/>
		public Boolean HealthCert
		{
			get { return healthCertField; }
			set 
			{ 
				healthCertField = value;
				healthCertFieldSpecified = true;
			}
		}

		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool HealthCertSpecified
		{
			get { return healthCertFieldSpecified; }
			set { healthCertFieldSpecified = value; }
		}
	}
}

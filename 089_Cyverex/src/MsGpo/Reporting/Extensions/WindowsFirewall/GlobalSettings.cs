
/*
 * Holds the global Windows Firewall settings read from group policy XML: two Boolean and six
 * unsigned integer settings, each wrapped in its own setting object. Unlike the rule and set
 * types, it does not derive from PolicySetting and declares no constructor, so XmlSerializer uses
 * the implicit parameterless one.
 */
namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
	public class GlobalSettings
	{
		/// <summary>
		/// Each setting is a reference, so one absent from the XML stays null; callers must check
		/// for null before reading it.
		/// </summary>
		private BooleanSetting disableStatefulFTPField;

		private BooleanSetting disableStatefulPPTPField;

		/// <summary>
		/// The six UnsignedIntSetting members share one type, so nothing here enforces a range or
		/// meaning for any one value.
		/// </summary>
		private UnsignedIntSetting ipSecExemptField;

		private UnsignedIntSetting ipSecThroughNATField;

		private UnsignedIntSetting policyVersionField;

		private UnsignedIntSetting presharedKeyEncodingField;

		private UnsignedIntSetting saIdlTimeField;

		private UnsignedIntSetting strongCRLCheckField;

		/// <remarks/>
		public BooleanSetting DisableStatefulFTP
		{
			get { return disableStatefulFTPField; }
			set { disableStatefulFTPField = value; }
		}

		/// <remarks/>
		public BooleanSetting DisableStatefulPPTP
		{
			get { return disableStatefulPPTPField; }
			set { disableStatefulPPTPField = value; }
		}

		/// <remarks/>
		public UnsignedIntSetting IPSecExempt
		{
			get { return ipSecExemptField; }
			set { ipSecExemptField = value; }
		}

		/// <remarks/>
		public UnsignedIntSetting IPSecThroughNAT
		{
			get { return ipSecThroughNATField; }
			set { ipSecThroughNATField = value; }
		}

		/// <remarks/>
		public UnsignedIntSetting PolicyVersion
		{
			get { return policyVersionField; }
			set { policyVersionField = value; }
		}

		/// <remarks/>
		public UnsignedIntSetting PresharedKeyEncoding
		{
			get { return presharedKeyEncodingField; }
			set { presharedKeyEncodingField = value; }
		}

		/// <remarks/>
		public UnsignedIntSetting SAIdlTime
		{
			get { return saIdlTimeField; }
			set { saIdlTimeField = value; }
		}

		/// <remarks/>
		public UnsignedIntSetting StrongCRLCheck
		{
			get { return strongCRLCheckField; }
			set { strongCRLCheckField = value; }
		}
	}
}

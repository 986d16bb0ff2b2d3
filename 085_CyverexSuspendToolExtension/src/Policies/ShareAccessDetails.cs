using System.Security.Principal;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
	/// <summary>
	/// The cached share access information
	/// </summary>
	public class ShareAccessDetails
	{
		public ShareAccessDetails() { }

		/// <summary>
		///  The cached path of the share.
		/// </summary>
		[XmlAttribute(nameof(SharePath))]
		public string SharePath {
			get;
			set;
		}

		/// <summary>
		/// The cached SID of the manager.
		/// </summary>
		[XmlIgnore]
		public SecurityIdentifier ManagerSid {
			get;
			set;
		}

		/// <summary>
		/// The serialized ManagerSid.
		/// </summary>
		[XmlElement("sid")]
		public string ManagerSidSer {
			get { return this.ManagerSid == null ? null : this.ManagerSid.ToString(); }
			set { this.ManagerSid = value == null ? null : new SecurityIdentifier(value); }
		}
	}
}

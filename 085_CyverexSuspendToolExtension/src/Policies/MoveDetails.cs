using System;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
	/// <summary>
	/// The cached move information
	/// </summary>
	public class MoveDetails
	{
		public MoveDetails() { }

		/// <summary>
		///  The cached ADsPath of the object's old container. This should be in ADSI LDAP format.
		/// </summary>
		[XmlAttribute(nameof(OldContainerPath))]
		public string OldContainerPath {
			get;
			set;
		}

		/// <summary>
		/// The cached Guid of the old container.
		/// </summary>
		[XmlAttribute(nameof(OldContainerGuid))]
		public Guid OldContainerGuid {
			get;
			set;
		}

		/// <summary>
		/// The cached Guid of the new container.
		/// </summary>
		[XmlAttribute(nameof(NewContainerGuid))]
		public Guid NewContainerGuid {
			get;
			set;
		}

		/// <summary>
		/// The cached ADsPath of the object in the new container.
		/// </summary>
		[XmlAttribute(nameof(NewObjectPath))]
		public string NewObjectPath {
			get;
			set;
		}
	}
}

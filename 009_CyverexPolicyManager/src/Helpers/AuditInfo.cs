using System;

namespace Cyverex.PolicyManager.Helpers {
	/// <summary>
	/// Represents an audit object.
	/// </summary>
	public class AuditInfo {
		/// <summary>
		/// Flat audit record; Where and Obj carry the unified form used by AuditInfoEx in split
		/// fields.
		/// </summary>
		public long Id { get; set; }
		public DateTime? When { get; set; }
		public string? Who { get; set; }
		public string? What { get; set; } // audit action
		public string? Ip { get; set; }

		// unified audit record
		public string? Where { get; set; } // system path
		public string? Obj { get; set; } // target (new value if property modification)

		public string? Why { get; set; }
	}

	/// <summary>
	/// Represents an audit object.
	/// </summary>
	public class AuditInfoEx {
		/// <summary>
		/// Expanded audit record: the reason is split into text and ticket, and property changes
		/// keep both old and new values.
		/// </summary>
		public long Id { get; set; }
		public DateTime? When { get; set; }
		public string? Who { get; set; }
		public string? What { get; set; } // audit action
		public string? Ip { get; set; }

		public string? Where { get; set; } // system
		public string? ObjName { get; set; } // target (new value if property modification)
		public string? ObjPath { get; set; } // target (new value if property modification)
		public string? WhyReason { get; set; }
		public string? WhyTicket { get; set; }

		public string? PropertyName { get; set; }
		public string? PropertyNewValue { get; set; }
		public string? PropertyOldValue { get; set; }
	}
}

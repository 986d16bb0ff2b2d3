/*
 * Extends AdObjectInfo with a manager UPN, six nullable timestamps, a long Act with a nullable
 * ActLast, and five further long counters. All are plain settable properties with no logic.
 */
using Cyverex.PolicyManager.Common;
using System;

namespace Cyverex.PolicyManager.Helpers {
	public class AdSAInfo : AdObjectInfo {
		public string ManagerUpn { get; set; }
		public DateTime? EOLL { get; set; }
		public DateTime? SkLL { get; set; }
		public DateTime? OnLL { get; set; }
		public DateTime? ShLL { get; set; }
		public DateTime? YmLL { get; set; }
		public DateTime? TmLL { get; set; }
		public long Act { get; set; }
		public DateTime? ActLast { get; set; }
		public long AWin { get; set; }
		public long AMac { get; set; }
		public long AW10 { get; set; }
		public long AiOS { get; set; }
		public long AAnd { get; set; }
	}
}

using System;

namespace Cyverex.PolicyManager.Helpers {
	/// <summary>
	/// Per-platform activation counts; LastActivated is null when no activation was observed.
	/// </summary>
	public class ActivationInfo {
		/// <summary>
		/// Gets the number of Windows computer activations.
		/// </summary>
		public long WindowsAct { get; set; }

		/// <summary>
		/// Gets the number of Mac computer activations.
		/// </summary>
		public long MacAct { get; set; }

		/// <summary>
		/// Gets the number of Windows 10 Mobile activations.
		/// </summary>
		public long Windows10Mob { get; set; }

		/// <summary>
		/// Gets the number of iOS activations.
		/// </summary>
		public long Ios { get; set; }

		/// <summary>
		/// Gets the number of Android activations.
		/// </summary>
		public long Android { get; set; }

		/// <summary>
		/// Gets the date time when an activation was last observed.
		/// </summary>
		public DateTime? LastActivated { get; set; }
	}
}

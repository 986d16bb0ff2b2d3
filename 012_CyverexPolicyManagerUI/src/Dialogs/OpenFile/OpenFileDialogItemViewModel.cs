using System;

namespace Cyverex.PolicyManagerUI.Dialogs.OpenFile
{
	/// <summary>
	/// OpenFileDialogItemViewModel
	/// </summary>
	public class OpenFileDialogItemViewModel
	{
		/// <summary>
		/// Name
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Modified
		/// </summary>
		public string Modified { get; set; }

		/// <summary>
		/// Type
		/// </summary>		
		public string Type { get; set; }

		/// <summary>
		/// Path
		/// </summary>
		public string Path { get; set; }
	}
}

using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.Activation
{
	/// <summary>
	/// The activation contact form's rules. The configuration wizard refuses a notification address
	/// whose domain is on the Disabled list (Activaction_ProhibitedEmail). The sources hold no such
	/// list, so it starts empty and no domain is refused.
	/// </summary>
	class ActivationFormViewModel
	{
		public static readonly IReadOnlyList<string> Disabled = new List<string>();
	}
}

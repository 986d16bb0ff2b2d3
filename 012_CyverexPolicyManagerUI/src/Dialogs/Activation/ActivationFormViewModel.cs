using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.Activation
{
	/// <summary>
	/// The activation contact form's rules. The configuration wizard refuses a notification address
	/// whose domain is on the Disabled list (Activaction_ProhibitedEmail): an activation contact must be
	/// a company address, not one of the public free mail services.
	/// </summary>
	class ActivationFormViewModel
	{
		public static readonly IReadOnlyList<string> Disabled = new List<string>
		{
			"gmail.com",
			"googlemail.com",
			"yahoo.com",
			"hotmail.com",
			"outlook.com",
			"live.com",
			"msn.com",
			"aol.com",
			"icloud.com",
			"mail.com",
			"gmx.com",
			"yandex.ru",
			"mail.ru",
		};
	}
}

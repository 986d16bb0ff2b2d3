namespace Cyverex.PolicyManagerUI.Dialogs.Activation
{
	partial class ActivationViewModel
	{
		/// <summary>
		/// The Office 365 extension's settings-check details, kept for the activation data: the configuration
		/// wizard stores them after its check, the activation reuses them. In a part of its own, as the rest of
		/// the class is left out (see the project file).
		/// </summary>
		public static string Office365Additional = string.Empty;
	}
}

/*
 * Declares the two installation types and the activation wizard's page identifiers, running from
 * license agreement through offline activation files, email and code entry to subscription
 * confirmation.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.ActivationWizardViewVM
{
    public enum InstallationTypeMode
    {
        PilotAndDevelopment,
        LiveProduction
    }

    public enum ActivationWizardPages
    {
        LicenseAgreementPage,
        TransitionOfflineActivationPage,
        GenerateActivationRequestFilePage,
        UploadActivationResponseFilePage,
        InstallationTypeSelectionPage,
        ActivationEmailPage,
        EnterActivationCodePage,
        SubscriptionConfirmationPage,
        SubscriptionConfirmationFinalPage
    }
}

/*
 * String names for client-side wizards, dialogs, pickers and forms, gathered in one sealed class
 * so callers can refer to a control by a compile-checked constant instead of a literal.
 */
namespace Cyverex.ServiceManager.UIScheme.Schemes.Client
{
    public sealed class ClientControls
    {
        /// <summary>
        /// Each value comes from nameof, so it equals the constant's own identifier and stays in
        /// step if the constant is renamed.
        /// </summary>
        public const string NewManagedTenantWizard = nameof(NewManagedTenantWizard);
        public const string NewManagedDomainWizard = nameof(NewManagedDomainWizard);
        public const string ActivationWizard = nameof(ActivationWizard);
        public const string ImportLicenseWizard = nameof(ImportLicenseWizard);
        public const string NewManagedSubscriptionWizard = nameof(NewManagedSubscriptionWizard);
        public const string GrantAccess = nameof(GrantAccess);
        public const string CollectActionParametersDialog = nameof(CollectActionParametersDialog);
        public const string ObjectPickerModal = nameof(ObjectPickerModal);
        public const string QueryFilterForm = nameof(QueryFilterForm);
    }
}

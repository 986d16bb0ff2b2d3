using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// The Microsoft 365 account wizard for an account that must pass multi-factor authentication: it asks to
    /// configure the account (Confirmation), runs the caller's configuration with its progress (Configuring),
    /// and ends on the outcome (ConfigureSuccess, or ConfigureError, where the administrator may confirm that the
    /// account is excluded from the conditional access policies instead, or go back and try again).
    /// </summary>
    public class O365AccountConfigureWizardViewModel : VMBase
    {
        private readonly Action<Action<string>, CancellationToken> configure;
        private CancellationTokenSource cancellation;
        private O365AccountConfigWizardStage stage = O365AccountConfigWizardStage.Confirmation;
        private string progress;
        private string error;
        private bool isAccountExcludedFromCAPs;

        private O365AccountConfigureWizardViewModel(string userName, Action<Action<string>, CancellationToken> configure)
        {
            UserName = userName;
            this.configure = configure;
        }

        /// <summary>Tells that the account needs multi-factor authentication (the account error dialog, with the service's details).</summary>
        public static void ShowMfaError(Window owner, Window hwnd, string details)
        {
            M365AccountErrorViewModel.Show(owner ?? hwnd, Properties.Resources.M365AccountMFAError, details);
        }

        /// <summary>
        /// Shows the wizard over hwnd (or owner) for the account and returns OK when it was finished: error is
        /// then null after a successful configuration, or the configuration's error, with isAccountExcludedFromCAPs
        /// telling whether the administrator confirmed the account's exclusion from the conditional access
        /// policies. Cancel when it was closed first. validate tells that the caller only checks the account; the
        /// wizard runs the same, the caller decides what a finished wizard means.
        /// </summary>
        public static MessageBoxResult ShowWizard(Window owner, Window hwnd, string userName,
            Action<Action<string>, CancellationToken> configure, bool validate, out string error, out bool isAccountExcludedFromCAPs)
        {
            var vm = new O365AccountConfigureWizardViewModel(userName, configure);
            var wizard = new O365AccountConfigureWizard { Owner = hwnd ?? owner, DataContext = vm };
            vm.Hwnd = wizard;
            // Closing the window while the configuration runs stops it at its next check.
            wizard.Closed += (sender, e) => vm.cancellation?.Cancel();

            var finished = wizard.ShowDialog() == true;

            error = finished ? vm.Error : null;
            isAccountExcludedFromCAPs = finished && vm.IsAccountExcludedFromCAPs;
            return finished ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        public Window Hwnd { get; set; }

        // settable: the wizard's window edits the user name of the account wizard's view model it also shows
        public string UserName { get; set; }

        public O365AccountConfigWizardStage Stage
        {
            get { return stage; }
            private set
            {
                stage = value;
                Notify(nameof(Stage), nameof(NextButtonCaption));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>The step the configuration reports it is on.</summary>
        public string Progress
        {
            get { return progress; }
            private set
            {
                progress = value;
                Notify(nameof(Progress));
            }
        }

        public string Error
        {
            get { return error; }
            private set
            {
                error = value;
                Notify(nameof(Error));
            }
        }

        public bool IsAccountExcludedFromCAPs
        {
            get { return isAccountExcludedFromCAPs; }
            set
            {
                isAccountExcludedFromCAPs = value;
                Notify(nameof(IsAccountExcludedFromCAPs));
            }
        }

        public string NextButtonCaption => Stage == O365AccountConfigWizardStage.Confirmation ? "Next" : "Finish";

        /// <summary>Confirmation: starts the configuration; on its outcome: finishes the wizard.</summary>
        public ICommand NextCommand => new RCommand(() =>
        {
            if (Stage == O365AccountConfigWizardStage.Confirmation)
            {
                Configure();
                return;
            }

            Hwnd.DialogResult = true;
            Hwnd.Close();
        }, () => Stage != O365AccountConfigWizardStage.Configuring);

        /// <summary>Confirmation: closes the wizard; after an error: back to Confirmation, to try again.</summary>
        public ICommand BackCommand => new RCommand(() =>
        {
            if (Stage == O365AccountConfigWizardStage.ConfigureError)
            {
                Error = null;
                Progress = null;
                Stage = O365AccountConfigWizardStage.Confirmation;
                return;
            }

            Hwnd.Close();
        }, () => Stage == O365AccountConfigWizardStage.Confirmation || Stage == O365AccountConfigWizardStage.ConfigureError);

        private void Configure()
        {
            Stage = O365AccountConfigWizardStage.Configuring;
            Error = null;
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;

            Task.Run(() => configure(text => Progress = text, token), token).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Error = task.Exception.GetBaseException().Message;
                    Stage = O365AccountConfigWizardStage.ConfigureError;
                }
                else if (task.IsCanceled)
                {
                    Stage = O365AccountConfigWizardStage.Confirmation;
                }
                else
                {
                    Stage = O365AccountConfigWizardStage.ConfigureSuccess;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}

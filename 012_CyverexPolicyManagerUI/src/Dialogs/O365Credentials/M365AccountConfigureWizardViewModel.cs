/*
 * Runs a four-stage wizard (Welcome, Page1, Page2, Page3) that creates an M365 account, signs it
 * in and grants consent, and exposes page visibilities and commands for WPF binding. Next is gated
 * on each page by a flag that page's command sets: AccountCreated by CreateM365AccountCommand,
 * SignedIn by SigninCommand and Granted by GrantCommand. Each of those commands does its remote
 * work on a thread-pool task. It then returns to the UI thread through a continuation that clears
 * IsBusy, reports errors and refreshes every binding. Account creation fills TenantId and AppId,
 * which sign-in and consent both require, so the stages must run in order. Finishing on Page3 sets
 * Success and closes Hwnd.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Extensions;
using System;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    internal sealed class M365AccountConfigureWizardViewModel : VMBase
    {
        /// <summary>
        /// Stages are walked in declaration order; NextCommand and BackCommand move exactly one
        /// stage at a time.
        /// </summary>
        private enum WizardStageEnum { Welcome, Page1, Page2, Page3 };
        /// <summary>
        /// Set while account creation, sign-in or consent work is running;
        /// CanCreateM365AccountCommand refuses to run while it is true.
        /// </summary>
        private bool isBusy = false;
        private string userName;
        private string password;
        /// <summary>
        /// Toggled by ShowPasswordCommand; selects which of the raw-text and masked password views
        /// is visible.
        /// </summary>
        private bool showPassword;
        private bool accountCreated;
        /// <summary>
        /// Set only after the password is put on the clipboard; CanSigninCommand requires it, so
        /// sign-in stays locked until the password has been copied.
        /// </summary>
        private bool passwordCopied;
        private bool isAccountExcludedFromCAPs = false;
        private WizardStageEnum wizardStage = WizardStageEnum.Welcome;

        /// <summary>
        /// Window hosting the wizard: it owns the help-link error boxes and the account splash, and
        /// it is closed when Finish is pressed.
        /// </summary>
        public System.Windows.Window Hwnd { get; set; }
        public ConfigWindowViewModel ParentVM { get; set; }

        /// <summary>
        /// Each page compares WizardStage with a different stage, so only one page is Visible at a
        /// time; the WizardStage setter raises all four.
        /// </summary>
        public Visibility WelcomePageVisibility => WizardStage == WizardStageEnum.Welcome ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Page1Visibility => WizardStage == WizardStageEnum.Page1 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Page2Visibility => WizardStage == WizardStageEnum.Page2 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Page3Visibility => WizardStage == WizardStageEnum.Page3 ? Visibility.Visible : Visibility.Collapsed;

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                Notify(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Each read builds a new RCommand that can always run; the article is opened through
        /// Process.Start, and a failure is shown in a message box owned by Hwnd instead of escaping
        /// the command.
        /// </summary>
        public ICommand GoHelpCenterWelcomeCommand
        {
            get
            {
                return new RCommand(
                (Action)delegate
                {
                    try
                    {
                        System.Diagnostics.Process.Start("https://support.example/hc/en-us/articles/360020425232#PermissionsrequiredforOffice365Management");
                    }
                    catch (Exception ep)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ep.Message);
                    }
                },
                delegate { return true; });
            }
        }

        public string UserName
        {
            get { return userName; }
            set
            {
                userName = value;
                Notify(nameof(UserName));
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                Notify(nameof(Password));
            }
        }

        /// <summary>
        /// The two values are complements, so the raw and the masked password views are never shown
        /// together.
        /// </summary>
        public Visibility RawPasswordVisibility => showPassword ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PasswordVisibility => showPassword ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The credential fields stay editable only until an account has been created.
        /// </summary>
        public bool CredentialsEnabled => !AccountCreated;

        public ICommand ShowPasswordCommand
        {
            get
            {
                return new RCommand(delegate
                {
                    // Both visibilities are raised because each is derived from showPassword and
                    // nothing else raises them.
                    showPassword = !showPassword;
                    Notify(nameof(RawPasswordVisibility));
                    Notify(nameof(PasswordVisibility));
                },
                delegate { return true; });
            }
        }

        /// <summary>
        /// The AccountCreated setter does not raise this property or CreatedM365AccountVisibility;
        /// the Notify(string.Empty) at the end of account creation makes bindings re-read both.
        /// </summary>
        public Visibility CreateM365AccountVisibility
        {
            get
            {
                return AccountCreated ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility CreatedM365AccountVisibility
        {
            get
            {
                return AccountCreated ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copied from the splash view model after its dialog closes; the setter also raises
        /// CredentialsEnabled because that value is derived from this one.
        /// </summary>
        internal bool AccountCreated
        {
            get { return accountCreated; }
            set
            {
                accountCreated = value;
                Notify(nameof(AccountCreated));
                Notify(nameof(CredentialsEnabled));
            }
        }

        /// <summary>
        /// TenantId is read from the creation access token through GetTid, not taken from the typed
        /// domain; AppId comes from the splash view model. Sign-in and consent need both.
        /// </summary>
        internal string TenantId { get; set; }
        internal string AppId { get; set; }

        private bool CanCreateM365AccountCommand()
        {
            if (string.IsNullOrWhiteSpace(UserName))
                return false;

            var parts = UserName.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[1].IndexOf("<your tenant>", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return !IsBusy && !string.IsNullOrWhiteSpace(Password) && !AccountCreated;
        }

        public ICommand CreateM365AccountCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // IsBusy is set first so the can-execute check refuses a second run while the
                    // task is in flight; error, errorDetails and accessToken are captured locals
                    // that the task writes and the continuation reads.
                    IsBusy = true;
                    bool error = false;
                    string errorDetails = null;
                    string accessToken = null;

                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // The domain after '@' is passed as the tenant for token acquisition;
                            // the can-execute check has already required at least two parts.
                            var parts = UserName.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                            var tenantId = parts[1];
                            // The administrator principal name is null when GetMs365Identity
                            // returns null, and it is passed on as is.
                            string adminUserName = ParentVM.CommunicationManager.GetMs365Identity()?.UserPrincipalName;
                            accessToken = M365Authenticator.GetAccessTokenForAccountCreation(tenantId, adminUserName);
                            TenantId = accessToken.GetTid();
                        }
                        catch (Exception ep)
                        {
                            PM.GetLog().Trace(ep, "CreateM365Account");
                            error = true;
                            errorDetails = ep.Message;
                        }
                    }).ContinueWith(delegate
                    {
                        // Runs on the synchronization context captured when the command ran, so it
                        // can open windows and set bound properties.
                        if (error)
                        {
                            FlatMessageBoxViewModel.Show(null,
                                MessageBoxType.Error,
                                Properties.Resources.MessageBoxCaption,
                                errorDetails);
                        }
                        else
                        {
                            // On success the account is set up in a modal splash owned by this
                            // wizard; its view model receives the typed credentials and the
                            // creation token.
                            var splash = new M365ConfigureAccountSplash
                            {
                                Owner = Hwnd
                            };
                            var m365VM = new M365ConfigureAccountViewModel
                            {
                                Hwnd = splash,
                                ParentVM = ParentVM,
                                UserName = UserName,
                                Password = Password,
                                AccessToken = accessToken
                            };
                            splash.DataContext = m365VM;
                            splash.ShowDialog();
                            // ShowDialog blocks until the splash closes, so its outcome and AppId
                            // are read only afterwards.
                            AccountCreated = m365VM.AccountCreated;
                            AppId = m365VM.AppId;
                        }

                        IsBusy = false;
                        // The empty name asks bindings to re-read every property, which refreshes
                        // the visibilities and rebuilds the commands with fresh can-execute
                        // results.
                        Notify(string.Empty);
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                },
                CanCreateM365AccountCommand);
            }
        }

        private bool PasswordCopied
        {
            get { return passwordCopied; }
            set
            {
                passwordCopied = value;
                Notify(nameof(PasswordCopied));
            }
        }

        public ICommand CopyToClipboardCommand
        {
            get
            {
                // A successful copy sets PasswordCopied, which unlocks sign-in; a clipboard
                // failure is only logged and sign-in stays locked.
                return new RCommand (() =>
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(Password);
                        PasswordCopied = true;
                    }
                    catch (Exception ep)
                    {
                        PM.GetLog().Trace(ep, "CopyPasswordCommand");
                    }
                },
                () =>
                {
                    return !string.IsNullOrWhiteSpace(Password);
                });
            }
        }

        /// <summary>
        /// Sign-in is offered once, only after the account exists, its password was copied, and
        /// both AppId and TenantId are known.
        /// </summary>
        private bool CanSigninCommand() => 
            PasswordCopied &&
            !SignedIn &&
            AccountCreated &&
            !string.IsNullOrWhiteSpace(AppId) && 
            !string.IsNullOrWhiteSpace(TenantId);

        public Visibility SigninM365AccountVisibility => SignedIn ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// This auto-property raises no notification; bindings see changes through the
        /// Notify(string.Empty) in SigninCommand's continuation.
        /// </summary>
        internal bool SignedIn { get; set; }

        public ICommand SigninCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    IsBusy = true;
                    bool error = false;
                    string errorDetails = null;
                    bool isMfa = false;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            var accessToken = M365Authenticator.Signin(TenantId, UserName, AppId);
                            // A token marked as MFA leaves SignedIn false, so Page2 cannot
                            // advance; the user is told through M365AccountErrorViewModel instead.
                            isMfa = accessToken.GetIsMFa();
                            SignedIn = !isMfa;
                        }
                        catch (Exception ep)
                        {
                            PM.GetLog().Trace(ep, nameof(SigninCommand));
                            error = true;
                            errorDetails = ep.Message;
                        }
                    }).ContinueWith(delegate
                    {
                        IsBusy = false;
                        if (error)
                        {
                            FlatMessageBoxViewModel.Show(null,
                                MessageBoxType.Error,
                                Properties.Resources.MessageBoxCaption,
                                errorDetails);
                        }
                        // Reached with true only when Signin returned, because isMfa stays false
                        // on an exception; the message is formatted with the user name.
                        if (isMfa)
                        {
                            M365AccountErrorViewModel.Show(Hwnd,
                                Properties.Resources.MessageBoxCaption,
                                string.Format(Properties.Resources.M365AccountMFAError, UserName));
                        }
                        Notify(string.Empty);
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                },
                CanSigninCommand);
            }
        }

        /// <summary>
        /// Same pattern as the welcome help command, pointing at the general article.
        /// </summary>
        public ICommand GoHelpCenterPage3Command
        {
            get
            {
                return new RCommand(
                (Action)delegate
                {
                    try
                    {
                        System.Diagnostics.Process.Start("https://support.example/hc/en-us/articles/360020425232");
                    }
                    catch (Exception ep)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ep.Message);
                    }
                },
                delegate { return true; });
            }
        }

        public Visibility ConsentGrantedVisibility => Granted ? Visibility.Visible : Visibility.Collapsed;
        private bool CanGrantCommand() => 
            !Granted && 
            !string.IsNullOrWhiteSpace(AppId) &&
            !string.IsNullOrWhiteSpace(TenantId);
        internal bool Granted { get; set; }

        public ICommand GrantCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    IsBusy = true;
                    bool error = false;
                    string errorDetails = null;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // Granted is set only after GrantConsent returns without throwing, so
                            // a failed attempt leaves the command available for another try.
                            M365Authenticator.GrantConsent(TenantId, UserName, AppId);
                            Granted = true;
                        }
                        catch (Exception ep)
                        {
                            PM.GetLog().Trace(ep, nameof(GrantCommand));
                            error = true;
                            errorDetails = ep.Message;
                        }
                    }).ContinueWith(delegate
                    {
                        IsBusy = false;
                        if (error)
                        {
                            FlatMessageBoxViewModel.Show(null,
                                MessageBoxType.Error,
                                Properties.Resources.MessageBoxCaption,
                                errorDetails);
                        }
                        Notify(string.Empty);
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                },
                CanGrantCommand);
            }
        }

        public ICommand GoHelpCenterPage4Command
        {
            get
            {
                return new RCommand(
                (Action)delegate
                {
                    try
                    {
                        System.Diagnostics.Process.Start("https://support.example/hc/en-us/articles/5631789469837");
                    }
                    catch (Exception ep)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ep.Message);
                    }
                },
                delegate { return true; });
            }
        }

        /// <summary>
        /// Opens a portal page through Process.Start; failures are shown in a message box owned by
        /// Hwnd.
        /// </summary>
        public ICommand GoPortalCommand
        {
            get
            {
                return new RCommand(
                (Action)delegate
                {
                    try
                    {
                        System.Diagnostics.Process.Start("https://portal.azure.com/#view/Microsoft_AAD_IAM/WhatIfBlade");
                    }
                    catch (Exception ep)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ep.Message);
                    }
                },
                delegate { return true; });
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

        /// <summary>
        /// On the last page the same button finishes the wizard instead of advancing.
        /// </summary>
        public string NextButtonCaption => WizardStage == WizardStageEnum.Page3 ? "Finish" : "Next";

        /// <summary>
        /// Each stage's gate is the flag set by that stage's command: account creation on Page1,
        /// sign-in on Page2, consent on Page3.
        /// </summary>
        public bool CanNextCommand()
        {
            switch (WizardStage)
            {
                case WizardStageEnum.Welcome:
                    return true;
                case WizardStageEnum.Page1:
                    return AccountCreated;
                case WizardStageEnum.Page2:
                    return SignedIn;
                case WizardStageEnum.Page3:
                    return Granted;
                default:
                    return false;
            }
        }

        public ICommand NextCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        switch (WizardStage)
                        {
                            case WizardStageEnum.Welcome:
                                WizardStage = WizardStageEnum.Page1;
                                break;
                            case WizardStageEnum.Page1:
                                WizardStage = WizardStageEnum.Page2;
                                break;
                            case WizardStageEnum.Page2:
                                WizardStage = WizardStageEnum.Page3;
                                break;
                            case WizardStageEnum.Page3:
                                // Success is set before Hwnd closes, so the owner that called
                                // ShowDialog can read it once the window is gone.
                                Success = true;
                                this.Hwnd.Close();
                                break;
                        }
                        // The caption depends on the stage but the WizardStage setter does not
                        // raise it, so both Next and Back raise it here.
                        Notify(nameof(NextButtonCaption));
                    },
                    CanNextCommand);
            }
        }

        public bool CanBackCommand()
        {
            return WizardStage != WizardStageEnum.Welcome;
        }

        public ICommand BackCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // Welcome has no case, so Back does nothing there; CanBackCommand already
                        // disables it on that stage.
                        switch (WizardStage)
                        {
                            case WizardStageEnum.Page1:
                                WizardStage = WizardStageEnum.Welcome;
                                break;
                            case WizardStageEnum.Page2:
                                WizardStage = WizardStageEnum.Page1;
                                break;
                            case WizardStageEnum.Page3:
                                WizardStage = WizardStageEnum.Page2;
                                break;
                        }
                        Notify(nameof(NextButtonCaption));
                    },
                    CanBackCommand);
            }
        }

        internal bool Success { get; set; }
        /// <summary>
        /// The setter raises all four page visibilities so the view swaps pages in one step.
        /// </summary>
        private WizardStageEnum WizardStage
        {
            get { return wizardStage; }
            set
            {
                wizardStage = value;
                Notify(nameof(WizardStage));
                Notify(nameof(WelcomePageVisibility));
                Notify(nameof(Page1Visibility));
                Notify(nameof(Page2Visibility));
                Notify(nameof(Page3Visibility));
            }
        }
    }
}

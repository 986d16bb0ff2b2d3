/*
 * A WPF view model for a dialog that collects M365 credentials, either by reusing an existing
 * account or by creating a new service account and application. Commands bound to the view run
 * slow work on background tasks. They return to the UI thread through continuations scheduled on
 * the captured synchronization context, and set IsBusy around each run so the can-execute checks
 * disable other actions. OK and Validate both lead into ValidateCredentials, which tries a
 * connection and, when MFA is reported, opens a configuration wizard before the owning window
 * closes. The create-new path has a fixed order: CreateM365Account sets AccountCreated, TenantId
 * and AppId; GrantCommand needs those; and granted consent enables the exclusion checkbox that OK
 * requires.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    public sealed class O365CredentialsViewModel : VMBase
    {
        /// <summary>
        /// Pairs a display text taken from resources with a fixed Value key. The two instances
        /// below are compared by reference, not by Value.
        /// </summary>
        public sealed class AccountOptionItem
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Both options are created once per view model. SelectedAccountOption is matched against
        /// these exact instances, so an item built elsewhere with the same Value never counts as
        /// selected.
        /// </summary>
        internal readonly AccountOptionItem useThisAccountOption;
        internal readonly AccountOptionItem createNewAccountOption;

        private readonly List<AccountOptionItem> accountOptions;

        public O365CredentialsViewModel()
        {
            this.useThisAccountOption = new AccountOptionItem()
            {
                Name = Properties.Resources.M365UseThisAccountOption,
                Value = "UseThisAccount"
            };

            this.createNewAccountOption = new AccountOptionItem()
            {
                Name = Properties.Resources.M365CreateNewAccountOption,
                Value = "CreateNewAccount"
            };

            // Holds the same two instances in display order, with the reuse option first.
            this.accountOptions = new List<AccountOptionItem>()
            {
                this.useThisAccountOption,
                this.createNewAccountOption
            };
        }

        private string _userPassword;
        public string UserPassword
        {
            get { return _userPassword; }
            set
            {
                _userPassword = value;
                Notify(nameof(UserPassword));
            }
        }

        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                Notify(nameof(UserName));
            }
        }

        private string _userNameNew;
        public string UserNameNew
        {
            get { return _userNameNew; }
            set
            {
                _userNameNew = value;
                Notify(nameof(UserNameNew));
            }
        }

        private string _userPasswordNew;
        public string UserPasswordNew
        {
            get { return _userPasswordNew; }
            set
            {
                _userPasswordNew = value;
                Notify(nameof(UserPasswordNew));
                // Each read of CopyPasswordCommand builds a new RCommand, so this notification
                // makes the binding fetch one whose can-execute check sees the new password.
                Notify(nameof(CopyPasswordCommand));
            }
        }

        // To support using an existing password already in the config file
        public string PasswordMask { get; set; }
        /// <summary>
        /// Holds the stored credential value. OK and Validate use it only while UserPassword still
        /// equals PasswordMask.
        /// </summary>
        internal string EPassword { get; set; }
        /// <summary>
        /// The owner window, whose DialogResult the commands set before they close it.
        /// </summary>
        public Window Hwnd { get; set; }
        public ConfigWindowViewModel ParentVM { get; set; }

        // To support mock/test execution
        public VMBase InjectedParent { get; set; }

        private bool _isBusy;
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Notify(nameof(IsBusy));
                Notify(string.Empty); // This forces all UI controls to refresh their bindings

                // Injected VM support
                if (this.InjectedParent != null)
                {
                    // Errors from the injected parent's Notify are swallowed, so a busy change
                    // never fails because of the parent.
                    try
                    {
                        this.InjectedParent.Notify(string.Empty); // forces refresh of visual just in case cs file command listener has changed accordingly
                    }
                    catch
                    {
                        // dummy as mock does not do dependency props
                    }
                }
            }
        }

        /// <summary>
        /// OK is allowed only when not busy and an option is selected. The reuse option always
        /// qualifies, the create-new option only once IsAccountExcludedFromCAPs is true, and a null
        /// selection returns false.
        /// </summary>
        public bool CanShowOKCommand()
        {
            if (IsBusy)
            {
                return false;
            }

            // Selected account option must be either the 'use this user account' or an account has been created and credentials saved...
            if (this.SelectedAccountOption == this.createNewAccountOption)
            {
                return this.IsAccountExcludedFromCAPs;
            }

            return this.SelectedAccountOption == this.useThisAccountOption;
        }

        /// <summary>
        /// The getter builds a new RCommand on every read.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    // password value did not change from what came from config...
                    if (this.UserPassword == PasswordMask)
                    {
                        // user password is not encrypted
                        if (string.IsNullOrEmpty(EPassword) || ParentVM?.CommunicationManager == null)
                        {
                            // fall back to doint things the old way...
                            Hwnd.DialogResult = true;
                            // With no EPassword or no CommunicationManager the dialog closes as
                            // accepted without any connection test. A null UserPassword and a null
                            // PasswordMask compare equal, so this branch also runs when neither
                            // was ever set.
                            Hwnd.Close();
                            return;
                        }

                        // pwd and error are captured by both lambdas and carry the background
                        // result to the UI continuation.
                        string pwd = null;
                        string error = null;

                        // IsBusy goes true before the task starts so the can-execute checks refuse
                        // a second click; the continuation clears it.
                        IsBusy = true;

                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                // The stored EPassword is sent to the communication manager, and
                                // the string it returns goes through
                                // DiffieHellman.DcDiffieHellman.
                                string raw = this.ParentVM.CommunicationManager.GetRawO365Credentials(EPassword);

                                pwd = DiffieHellman.DcDiffieHellman(raw);
                                // An empty result triggers a second attempt on EPassword itself.
                                // Exceptions from that attempt are discarded, so pwd may stay
                                // empty or null and ValidateCredentials then runs with that value.
                                if (string.IsNullOrEmpty(pwd))
                                {
                                    try
                                    {
                                        // could be still using and old PMS...
                                        pwd = DiffieHellman.DcDiffieHellman(EPassword);
                                    }
                                    catch
                                    {
                                        // dummy
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only exceptions from the first two calls set error, which the
                                // continuation shows instead of validating.
                                error = ex.Message;
                            }
                        }, TaskCreationOptions.LongRunning)
                        .ContinueWith(x =>
                        {
                            // The continuation runs on the context captured when ContinueWith was
                            // called, the UI thread here, so it may touch Hwnd and show dialogs.
                            IsBusy = false;

                            if (error != null)
                            {
                                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                            }
                            else
                            {
                                // validate is false, so a successful check without MFA closes the
                                // dialog as accepted.
                                ValidateCredentials(UserName, pwd, false);
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());

                        return;
                    }

                    // A typed password skips the stored-credential path and is tested directly.
                    ValidateCredentials(UserName, UserPassword, false);
                },
                () =>
                {
                    return CanShowOKCommand();
                });
            }
        }

        /// <summary>
        /// ValidateMode raises no change itself. The value is picked up on the first binding and
        /// whenever IsBusy broadcasts a refresh of all properties.
        /// </summary>
        public Visibility ValidateCommandVisibility
        {
            get
            {
                if (this.ValidateMode)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This checks UserPassword, the password the command validates.
        /// </summary>
        public bool CanShowValidateCommand()
        {
            if (IsBusy)
            {
                return false;
            }

            // user might be signed-on and just wants to validate...
            return !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(UserPassword);
        }

        /// <summary>
        /// Follows the same flow as OKCommand but passes validate as true, so success shows a
        /// message and keeps the dialog open.
        /// </summary>
        public ICommand ValidateCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    // password value did not change from what came from config...
                    if (this.UserPassword == PasswordMask)
                    {
                        // user password is not encrypted
                        if (string.IsNullOrEmpty(EPassword) || ParentVM?.CommunicationManager == null)
                        {
                            // Unlike OK, an unchanged mask with nothing stored does nothing and
                            // gives no feedback.
                            return;
                        }

                        string pwd = null;
                        string error = null;

                        IsBusy = true;

                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                string raw = this.ParentVM.CommunicationManager.GetRawO365Credentials(EPassword);

                                pwd = DiffieHellman.DcDiffieHellman(raw);
                                if (string.IsNullOrEmpty(pwd))
                                {
                                    try
                                    {
                                        // could be still using and old PMS...
                                        pwd = DiffieHellman.DcDiffieHellman(EPassword);
                                    }
                                    catch
                                    {
                                        // dummy
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                error = ex.Message;
                            }
                        }, TaskCreationOptions.LongRunning)
                        .ContinueWith(x =>
                        {
                            IsBusy = false;

                            if (error != null)
                            {
                                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                            }
                            else
                            {
                                ValidateCredentials(UserName, pwd, true);
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());

                        return;
                    }

                    ValidateCredentials(UserName, UserPassword, true);
                },
                () =>
                {
                    return CanShowValidateCommand();
                });
            }
        }

        /// <summary>
        /// Assigned only inside the MFA auto-configure callback, after a failed AutoConfigure. Each
        /// later AutoConfigure call receives this value.
        /// </summary>
        private string AccessToken { get; set; }

        public ICommand ClearCredCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Closes with a true result, so the caller sees an accepted dialog that
                    // carries an empty UserName.
                    UserName = string.Empty;
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                },
                () =>
                {
                    // Enabled only while a non-blank user name is present.
                    return !string.IsNullOrWhiteSpace(UserName);
                });
            }
        }

        public bool ValidateMode { get; set; }

        public IEnumerable<AccountOptionItem> AccountOptions => this.accountOptions;

        private AccountOptionItem selectedAccountOption;
        public AccountOptionItem SelectedAccountOption
        {
            get
            {
                return this.selectedAccountOption;
            }
            set
            {
                this.selectedAccountOption = value;
                Notify(nameof(SelectedAccountOption));
                // Both panel visibilities derive from the selection, so each change re-notifies
                // them.
                Notify(nameof(UseThisAccountVisibility));
                Notify(nameof(CreateNewAccountVisibility));
            }
        }

        /// <summary>
        /// Each help command opens a fixed page through Process.Start, and its can-execute check
        /// always returns true.
        /// </summary>
        public ICommand GoToHelpCenter
        {
            get
            {
                return new RCommand(() =>
                {
                    Process.Start("https://support.example/hc/en-us/articles/360040408252");
                },
                () =>
                {
                    return true;
                });
            }
        }

        public ICommand GoToHelpCenterConnectionAccount
        {
            get
            {
                return new RCommand(() =>
                {
                    Process.Start("https://support.example/hc/en-us/articles/360020425232#PermissionsrequiredforOffice365Management");
                },
                () =>
                {
                    return true;
                });
            }
        }

        public ICommand GoToHelpCenterMFA
        {
            get
            {
                return new RCommand(() =>
                {
                    Process.Start("https://support.example/hc/en-us/articles/5631789469837");
                },
                () =>
                {
                    return true;
                });
            }
        }

        public ICommand GoToHelpAADWhatIf
        {
            get
            {
                return new RCommand(() =>
                {
                    Process.Start("https://portal.azure.com/#view/Microsoft_AAD_IAM/WhatIfBlade");
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Set from the view. In CanShowOKCommand it gates OK for the create-new option.
        /// </summary>
        private bool isAccountExcludedFromCAPs = false;
        public bool IsAccountExcludedFromCAPs
        {
            get
            {
                return this.isAccountExcludedFromCAPs;
            }
            set
            {
                this.isAccountExcludedFromCAPs = value;
                Notify(nameof(IsAccountExcludedFromCAPs));
            }
        }

        /// <summary>
        /// Backing fields for the creation steps. accountCreated also locks the new name and
        /// password inputs.
        /// </summary>
        private bool accountCreated = false;
        private bool consentGranted = false;
        private string tenantId;
        private string appId;

        /// <summary>
        /// The exclusion checkbox becomes editable only after consent; the ConsentGranted setter
        /// raises this property's change.
        /// </summary>
        public bool IsAccountExcludedFromCAPsEnabled
        {
            get
            {
                return this.ConsentGranted;
            }
        }

        /// <summary>
        /// Visible only when the reuse instance is selected; a null selection collapses both
        /// panels.
        /// </summary>
        public Visibility UseThisAccountVisibility
        {
            get
            {
                if (this.SelectedAccountOption == this.useThisAccountOption)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public Visibility CreateNewAccountVisibility
        {
            get
            {
                if (this.SelectedAccountOption == this.createNewAccountOption)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }


        public ICommand CopyPasswordCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Copies the new password to the clipboard. A clipboard failure is logged and
                    // otherwise ignored.
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(this.UserPasswordNew);
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, nameof(CopyPasswordCommand));
                    }
                },
                () =>
                {
                    // Enabled only while UserPasswordNew has non-blank text.
                    return !string.IsNullOrWhiteSpace(UserPasswordNew);
                });
            }
        }

        /// <summary>
        /// Both new-account inputs turn read-only once AccountCreated is true, and the
        /// AccountCreated setter re-notifies them.
        /// </summary>
        public bool UserNameNewEnabled
        {
            get
            {
                return !accountCreated;
            }
        }

        public bool UserPasswordNewEnabled
        {
            get
            {
                return !accountCreated;
            }
        }

        public bool AccountCreated
        {
            get
            {
                return this.accountCreated;
            }
            set
            {
                this.accountCreated = value;
                Notify(nameof(AccountCreated));
                Notify(nameof(UserNameNewEnabled));
                Notify(nameof(UserPasswordNewEnabled));
            }
        }

        public bool ConsentGranted
        {
            get
            {
                return this.consentGranted;
            }
            set
            {
                this.consentGranted = value;
                Notify(nameof(ConsentGranted));
                // Consent also re-notifies AccountCreated and the checkbox enablement.
                Notify(nameof(AccountCreated));
                Notify(nameof(IsAccountExcludedFromCAPsEnabled));
            }
        }

        public string TenantId
        {
            get
            {
                return this.tenantId;
            }
            set
            {
                this.tenantId = value;
                Notify(nameof(TenantId));
            }
        }

        public string AppId
        {
            get
            {
                return this.appId;
            }
            set
            {
                this.appId = value;
                Notify(nameof(AppId));
            }
        }

        /// <summary>
        /// Runs the create-new sequence on a background task: get a token, read the tenant id from
        /// it, create the service account, then create the application.
        /// </summary>
        public ICommand CreateM365Account
        {
            get
            {
                return new RCommand(() =>
                {
                    // These locals collect the task's results so that the UI continuation can
                    // apply them in one place.
                    this.IsBusy = true;
                    bool error = false;
                    bool accCreated = false;
                    string errorDetails = null;
                    string appId = null;
                    string tenantId = null;
                    // here create the Service account and the M365 application

                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // The domain passed for the token is the part after the first '@', so
                            // 'x@y' gives 'y'. Empty parts are removed, so '@y' yields a single
                            // part and index 1 throws, which the catch reports as an error. The
                            // current identity's UserPrincipalName may be null and is passed as
                            // is.
                            string accessToken = M365Authenticator.GetAccessTokenForAccountCreation(UserNameNew.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries)[1], this.ParentVM.CommunicationManager.GetMs365Identity()?.UserPrincipalName);
                            if (!string.IsNullOrWhiteSpace(accessToken))
                            {
                                // extract tenant id from JWT access token
                                var tid = accessToken.GetTid();
                                // tenantId is kept even when later steps fail, and the
                                // continuation writes it to TenantId regardless.
                                tenantId = tid;

                                // A blank result from account creation stops the chain without an
                                // exception. No error is shown then, and AccountCreated stays
                                // false.
                                if (!string.IsNullOrWhiteSpace(this.ParentVM.CommunicationManager.CreateM365ServiceAccount(accessToken, UserNameNew, UserPasswordNew)))
                                {
                                    // also create the application AFTER the account..
                                    appId = this.ParentVM.CommunicationManager.CreateM365Application(accessToken);
                                    // Success needs a non-blank appId. The thread then sleeps 15
                                    // seconds before the continuation runs, with IsBusy still
                                    // true.
                                    if (!string.IsNullOrWhiteSpace(appId))
                                    {
                                        accCreated = true;
                                        // 15 sec should be sufficient for the new account to be in-sync in all portals
                                        Thread.Sleep(15000);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, nameof(CreateM365Account));
                            error = true;
                            errorDetails = ex.Message;
                        }
                    })
                    .ContinueWith(x =>
                    {
                        // Runs on the UI thread and applies every result even after a failure, so
                        // AppId may be null and AccountCreated false.
                        IsBusy = false;

                        // the new accoount created...
                        this.AccountCreated = accCreated;
                        this.TenantId = tenantId;
                        this.AppId = appId;

                        // also simulate entering the new account as credentials...
                        if (accCreated)
                        {
                            // Copying the new credentials into UserName and UserPassword lets OK
                            // and Validate test the new account without retyping.
                            this.UserName = this.UserNameNew;
                            this.UserPassword = this.UserPasswordNew;
                        }

                        if (error)
                        {
                            // The box is shown with a null owner, unlike the validation errors,
                            // which use Hwnd.
                            FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, errorDetails);
                        }

                        // A full refresh re-evaluates every binding, including the new-account
                        // inputs and the grant command.
                        Notify(string.Empty);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                },
                () =>
                {
                    // Creation is allowed only while both new fields are filled and no account has
                    // been created yet.
                    if (!string.IsNullOrWhiteSpace(this.UserNameNew) && !string.IsNullOrWhiteSpace(this.UserPasswordNew) && !this.AccountCreated)
                    {
                        return true;
                    }

                    return false;
                });
            }
        }

        /// <summary>
        /// Grants consent for the created application using the stored tenant id, the new user name
        /// and the app id.
        /// </summary>
        public ICommand GrantCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.IsBusy = true;
                    bool error = false;
                    string errorDetails = null;

                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            M365Authenticator.GrantConsent(this.TenantId, this.UserNameNew, this.AppId);
                            // ConsentGranted is set on the background thread right after
                            // GrantConsent returns. An exception skips it, and the continuation
                            // shows the message.
                            ConsentGranted = true;
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, nameof(GrantCommand));
                            error = true;
                            errorDetails = ex.Message;
                        }
                    })
                    .ContinueWith(x =>
                    {
                        IsBusy = false;

                        if (error)
                        {
                            FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, errorDetails);
                        }

                        Notify(string.Empty);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                },
                () =>
                {
                    // Enabled only between a successful creation that filled AppId and TenantId
                    // and a successful grant.
                    if (!ConsentGranted && AccountCreated && !string.IsNullOrWhiteSpace(AppId) && !string.IsNullOrWhiteSpace(TenantId))
                    {
                        return true;
                    }

                    return false;
                });
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void ValidateCredentials(string userName, string password, bool validate)
        {
            // Tests userName and password, then decides whether to close the dialog; validate true
            // keeps the dialog open and reports success instead. mfaEnabled, dialogResult and
            // error are captured locals shared by the background task, the continuation and the
            // wizard callback.
            bool mfaEnabled;
            bool dialogResult;
            string error;

            // This catch only sees exceptions thrown while starting the task or chaining the
            // continuation. Failures inside the task land in error.
            try
            {
                IsBusy = true;

                dialogResult = true;
                error = null;
                mfaEnabled = false;

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // first determine if trial run is of the right kind (also mfa etc...)
                        O365CredentialHelper.TryConnect(userName, password, out mfaEnabled, out error);
                    }
                    catch (Exception ss)
                    {
                        // An exception leaves mfaEnabled false, so the continuation takes the
                        // branch without MFA and shows this message.
                        error = ss.Message;
                        return;
                    }
                }, System.Threading.Tasks.TaskCreationOptions.LongRunning)
                .ContinueWith(x =>
                {
                    IsBusy = false;

                    // When TryConnect reports MFA, any error it set is not shown here; the
                    // wizard's out error replaces it.
                    if (mfaEnabled)
                    {
                        bool isMfaCheckCompleted = false;

                        // if mfa, show mfa config wizard...
                        if (O365AccountConfigureWizardViewModel.ShowWizard(ParentVM.Hwnd, this.Hwnd, userName, (progressAction, ct) =>
                        {
                            // auto configure, tries to enable the right mfa options, act on the azure app
                            string accessToken;
                            // The callback given to ShowWizard runs AutoConfigure with the stored
                            // AccessToken. On failure it keeps the returned token and throws with
                            // the helper's error text, or throws an ApplicationException when no
                            // text was given.
                            if (!O365CredentialHelper.AutoConfigure(userName, password, AccessToken, progressAction, ct, out accessToken, out error))
                            {
                                AccessToken = accessToken;
                                if (error != null)
                                {
                                    throw new Exception(error);
                                }
                                else
                                {
                                    throw new ApplicationException();
                                }
                            }
                        }, validate, out error, out isMfaCheckCompleted) == MessageBoxResult.OK && !validate && ((error == null) || isMfaCheckCompleted))
                        {
                            // Closes only when the wizard returned OK, the run is not
                            // validate-only, and either no error came back or the MFA check
                            // completed.
                            this.Hwnd.DialogResult = dialogResult;
                            this.Hwnd.Close();
                            return;
                        }
                    }
                    else
                    {
                        // Errors without MFA are shown through LimitText, and the dialog stays
                        // open.
                        if (error != null)
                        {
                            FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                        }
                        else
                        {
                            if (!validate)
                            {
                                this.Hwnd.DialogResult = true;
                                this.Hwnd.Close();
                                return;
                            }

                            // A validate-only success shows a plain message box whose text is a
                            // literal, not a resource.
                            System.Windows.MessageBox.Show("Success", Properties.Resources.MessageBoxCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch(Exception ex)
            {
                FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }
        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
    }
}

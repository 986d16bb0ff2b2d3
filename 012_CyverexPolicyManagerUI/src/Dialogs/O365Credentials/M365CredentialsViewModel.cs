/*
 * Backs a WPF credentials dialog in which the user name and password are bound properties, and
 * commands create an account through a wizard, test the credentials, or test them and close the
 * dialog. When the password box still holds PasswordMask, the real password is first recovered in
 * the background from EPassword through ParentVM's communication manager. Both test paths end in
 * ValidateCredentials, which connects off the UI thread and hands over to the configure wizard
 * when multi-factor sign-in is reported. IsBusy is the shared guard: every command checks it, and
 * each background step sets it while running. Hwnd must be set before any command runs, since the
 * dialogs are owned by it and it is the window closed on success.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs.Import;
using Cyverex.PolicyManagerUI.Extensions;
using Cyverex.PolicyManagerUI.PolicyMgmt;
using System;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    internal sealed class M365CredentialsViewModel : VMBase
    {
        /// <summary>
        /// Window that owns every dialog this view model opens and whose DialogResult is set when
        /// credentials are accepted.
        /// </summary>
        public Window Hwnd { get; set; }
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

        /// <summary>
        /// Placeholder shown in place of a stored password; while UserPassword still equals it, the
        /// commands recover the password from EPassword instead of using the box text.
        /// </summary>
        public string PasswordMask { get; set; }
        /// <summary>
        /// Stored form of the existing password, passed to GetRawO365Credentials and, as a
        /// fallback, straight to DcDiffieHellman.
        /// </summary>
        internal string EPassword { get; set; }
        public ConfigWindowViewModel ParentVM { get; set; }
        private bool _isBusy = false;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify(nameof(IsBusy));
                // If Notify passes names through to PropertyChanged, an empty name means every
                // property changed, so all bindings refresh with the busy state.
                Notify(string.Empty);
            }
        }

        public bool CanShowCreateAccountCommand()
        {
            return !IsBusy;
        }

        public ICommand CreateAccountCommand
        {
            get
            {
                // A new command object is built on each read of this property; the IsBusy check
                // repeats CanShowCreateAccountCommand in case execution happens without a fresh
                // CanExecute check.
                return new RCommand(() =>
                {
                    if(IsBusy)
                    {
                        return;
                    }

                    var wizard = new O365AccountConfigureWizard
                    {
                        Owner = Hwnd
                    };
                    var vm = GetWizardViewModel(wizard);
                    
                    wizard.DataContext = vm;
                    // ShowDialog blocks until the wizard closes, so vm.Success is read only
                    // afterwards; when it is false, both fields keep their old values.
                    wizard.ShowDialog();
                    if(vm.Success)
                    {
                        UserName = vm.UserName;
                        UserPassword = vm.Password;
                    }
                },
            CanShowCreateAccountCommand);
            }
        }

        public bool CanShowValidateCommand()
        {
            // Both fields must be non-blank; a masked password counts as filled, so a stored
            // password can be tested without retyping it.
            return !IsBusy && !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(UserPassword);
        }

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

                    // A masked password must be recovered first; otherwise the typed text is
                    // tested directly.
                    if (UserPassword == PasswordMask)
                    {
                        // With no stored value or no connection there is nothing to recover, so
                        // Validate does nothing here, while OK in the same case simply closes.
                        if (string.IsNullOrEmpty(this.EPassword) || this.ParentVM?.CommunicationManager == null)
                        {
                            return;
                        }
                        string pwd = null;
                        string error = null;
                        IsBusy = true;

                        // Recovery runs on a pool thread; pwd and error are captured locals
                        // written there and read by the continuation, which starts only after the
                        // task ends.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                var o365Credentials = this.ParentVM.CommunicationManager.GetRawO365Credentials(this.EPassword);
                                // The raw credentials fetched for EPassword are run through
                                // DcDiffieHellman; an empty result falls back to running EPassword
                                // itself, and a failure there is ignored, leaving pwd as it was.
                                pwd = DiffieHellman.DcDiffieHellman(o365Credentials);
                                if (string.IsNullOrEmpty(pwd))
                                {
                                    try
                                    {
                                        pwd = DiffieHellman.DcDiffieHellman(this.EPassword);
                                    }
                                    catch { }
                                }
                            }
                            catch (Exception ep)
                            {
                                error = ep.Message;
                            }
                        }).ContinueWith(delegate
                        {
                            // The continuation is scheduled on the synchronization context
                            // captured when the command ran, so IsBusy and the message box are
                            // touched on the UI thread; IsBusy is cleared here and
                            // ValidateCredentials sets it again.
                            IsBusy = false;
                            if (error != null)
                            {
                                FlatMessageBoxViewModel.Show(Hwnd,
                                    MessageBoxType.Error,
                                    Properties.Resources.MessageBoxCaption,
                                    CommunicationMgr.LimitText(error));
                            }
                            else
                            {
                                ValidateCredentials(this.UserName, pwd, true);
                            }
                        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    else
                    {
                        ValidateCredentials(this.UserName, this.UserPassword, true);
                    }
                },
            CanShowValidateCommand);
            }
        }

        /// <summary>
        /// Token handed back by AutoConfigure and passed into the next AutoConfigure call; it is
        /// assigned only when AutoConfigure returns false.
        /// </summary>
        private string AccessToken { get; set; }
        /// <summary>
        /// Tests userName and password off the UI thread, then on the UI thread picks one outcome:
        /// multi-factor sign-in opens the configure wizard, an error is shown, or success either
        /// closes the dialog (validate false, the OK path) or shows a Success box (validate true,
        /// the Validate path).
        /// </summary>
        private void ValidateCredentials(string userName, string password, bool validate)
        {
            try
            {
                IsBusy = true;
                // Value written to Hwnd.DialogResult on both closing paths.
                var dialogResult = true;
                string error = null;
                bool mfaEnabled = false;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // TryConnect reports through out parameters; a thrown exception is turned
                        // into the same error string, so the continuation has a single error case.
                        O365CredentialHelper.TryConnect(userName, password, out mfaEnabled, out error);
                    }
                    catch (Exception ep)
                    {
                        error = ep.Message;
                    }
                }).ContinueWith(delegate
                {
                    // mfaEnabled takes precedence over any error from TryConnect, and that error
                    // is then overwritten by the wizard's own out parameter.
                    if (mfaEnabled)
                    {
                        bool isAccountExcludedFromCAPs = false;
                        if (O365AccountConfigureWizardViewModel.ShowWizard(ParentVM.Hwnd, Hwnd, userName,
                            (progressAction, ct) =>
                            {
                                // The callback runs inside the wizard; a false result from
                                // AutoConfigure leaves the callback by throwing, with its error
                                // text when there is one and an ApplicationException otherwise.
                                if (!O365CredentialHelper.AutoConfigure(userName, password, AccessToken, progressAction, ct, out string accessToken, out error))
                                {
                                    AccessToken = accessToken;
                                    if (error != null)
                                    {
                                        throw new System.Exception(error);
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException();
                                    }
                                }
                            },
                            validate, out error, out isAccountExcludedFromCAPs) == MessageBoxResult.OK && !validate && (error == null || isAccountExcludedFromCAPs))
                        {
                            // Closing needs all three: the wizard returned OK, this is the OK
                            // path, and either no error came back or isAccountExcludedFromCAPs is
                            // true.
                            Hwnd.DialogResult = dialogResult;
                            Hwnd.Close();
                        }
                    }
                    else if (error != null)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            CommunicationMgr.LimitText(error));
                    }
                    else if (!validate)
                    {
                        Hwnd.DialogResult = dialogResult;
                        Hwnd.Close();
                        // This return skips the IsBusy reset below, because the window is already
                        // closing.
                        return;
                    }
                    else
                    {
                        ShowSuccess(
                        this.Hwnd,
                        MessageBoxType.Information,
                        Properties.Resources.MessageBoxCaption,
                        "Success");
                    }

                    // Reached by every outcome except the non-multi-factor OK success above,
                    // including after the wizard whether or not the dialog was closed.
                    IsBusy = false;
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ep)
            {
                // Catches only exceptions raised while starting the work; failures inside the task
                // become error and are shown by the continuation.
                FlatMessageBoxViewModel.Show(Hwnd,
                    MessageBoxType.Error,
                    Properties.Resources.MessageBoxCaption,
                    ep.Message);
            }
        }

        /// <summary>
        /// Prefills the create-account wizard: the user name is a fixed local part on the signed-in
        /// identity's domain when that is known, otherwise a template text for the user to edit,
        /// and the password is a freshly generated one.
        /// </summary>
        private M365AccountConfigureWizardViewModel GetWizardViewModel (Window window)
        {
            var vm = new M365AccountConfigureWizardViewModel
            {
                Hwnd = window,
                ParentVM = ParentVM
            };
            var communicationManager = RootNode.GetRootNode()?.ParentVM?.CommunicationManager;
            if (communicationManager != null && communicationManager.IsMs365Principal())
            {
                var upn = communicationManager.GetMs365Identity()?.UserPrincipalName;
                if (!string.IsNullOrWhiteSpace(upn))
                {
                    var parts = upn.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                    vm.UserName = "cayoadmin@" + parts[1];
                }
                else
                {
                    vm.UserName = "cayoadmin@<your tenant>.onmicrosoft.com";
                }
            }
            else
            {
                vm.UserName = "cayoadmin@<your tenant>.onmicrosoft.com";
            }
            // GeneratePassword(16, 4) yields 16 characters, at least 4 of them non-alphanumeric.
            vm.Password = System.Web.Security.Membership.GeneratePassword(16, 4);
            return vm;
        }

        /// <summary>
        /// Shows a small, fixed-size, OK-only message box over a blurred parent, then brings the
        /// parent back to the front.
        /// </summary>
        private void ShowSuccess(Window parent, MessageBoxType windowType, string title, string message)
        {
            var blurer = new ParentBlurer(parent);
            try
            {
                var messageBox = new FlatMessageBox
                {
                    Owner = parent
                };
                var messageBoxVM = new FlatMessageBoxViewModel
                {
                    Hwnd = messageBox,
                    ParentHwnd = parent,
                    WindowType = windowType,
                    Title = title,
                    Message = message,
                    ShowCheckbox = false,
                    MbButton = MessageBoxButton.OK,
                    WWidth = 200,
                    WHeight = 100
                };
                messageBox.DataContext = messageBoxVM;
                messageBox.ShowDialog();
                if (parent == null)
                {
                    return;
                }
                parent.Show();
                parent.Focus();
                parent.Activate();
                // Turning Topmost on and straight off raises the window above others without
                // leaving it pinned there.
                parent.Topmost = true;
                parent.Topmost = false;
            }
            catch (Exception)
            {
            }
            finally
            {
                // The blur is removed in finally, so it goes away even when showing fails; any
                // exception from showing is swallowed.
                blurer.Dispose();
            }
        }


        /// <summary>
        /// Same recovery as ValidateCommand, but it finishes through ValidateCredentials with
        /// validate false, which closes the dialog on success.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(()=>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    if (UserPassword == PasswordMask)
                    {
                        if (string.IsNullOrEmpty(this.EPassword) || this.ParentVM?.CommunicationManager == null)
                        {
                            // With a masked password and nothing to recover, the dialog is
                            // accepted without a connection test.
                            Hwnd.DialogResult = true;
                            Hwnd.Close();
                            return;
                        }
                        string pwd = null;
                        string error = null;
                        IsBusy = true;

                        // StartNew with LongRunning hints the scheduler to use a dedicated thread
                        // instead of a pool thread; the rest matches the Validate path.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                var o365Credentials = this.ParentVM.CommunicationManager.GetRawO365Credentials(this.EPassword);
                                pwd = DiffieHellman.DcDiffieHellman(o365Credentials);
                                if(string.IsNullOrEmpty(pwd))
                                {
                                    try
                                    {
                                        pwd = DiffieHellman.DcDiffieHellman(this.EPassword);
                                    }
                                    catch { }
                                }
                            }
                            catch (Exception ep)
                            {
                                error = ep.Message;
                            }
                        }, System.Threading.Tasks.TaskCreationOptions.LongRunning).ContinueWith(delegate
                        {
                            IsBusy = false;
                            if(error != null)
                            {
                                FlatMessageBoxViewModel.Show(Hwnd,
                                    MessageBoxType.Error,
                                    Properties.Resources.MessageBoxCaption,
                                    CommunicationMgr.LimitText(error));
                            }
                            else
                            {
                                ValidateCredentials(this.UserName, pwd, false);
                            }
                        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    else
                    {
                        ValidateCredentials(this.UserName, this.UserPassword, false);
                    }
                },
                CanShowOKCommand);
            }
        }

        public bool CanShowOKCommand()
        {
            return !IsBusy;
        }

        public ICommand GoToHelpCenterCommand
        {
            get
            {
                // Opens the permissions help article with the system's default handler; the
                // command is always enabled, even while busy.
                return new RCommand(()=>
                {
                    System.Diagnostics.Process.Start("https://support.example/hc/en-us/articles/360020425232#PermissionsrequiredforMS365Management");
                },
                () => { return true; });
            }
        }
    }
}

/*
 * Runs a fixed sequence of Microsoft 365 setup steps through
 * ParentVM.CommunicationManager.ConfigureM365 and shows progress while it runs. The steps are:
 * check the account, create it, add it to roles, check for the application, and create the
 * application if none is found. Each blocking call runs on a background task, and the continuation
 * that follows runs on the UI synchronization context, which checks the shared error flag and
 * IsCancelling before starting the next step. Every change to CurrentStep drives the bold font
 * weights that mark progress. When the chain ends it publishes AccountCreated and AppId and closes
 * Hwnd, so those properties are read after the window closes.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    internal sealed class M365ConfigureAccountViewModel : VMBase
    {
        /// <summary>
        /// The weight properties compare steps with &lt;, so the declared order must match the
        /// order in which the steps run.
        /// </summary>
        public enum ConfigureStepEnum
        {
            None,
            CheckAccountExists,
            CreateAccount,
            AddAccountToRoles,
            CheckAppExists,
            CreateApp
        }

        public Window Hwnd { get; set; }
        internal string AccessToken { get; set; }
        internal string UserName { get; set; }
        internal string Password { get; set; }
        internal string AppId { get; set; }
        /// <summary>
        /// Becomes true when the chain finishes successfully. It then disables
        /// ConfigureAccountCommand, so the sequence cannot run a second time.
        /// </summary>
        internal bool AccountCreated { get; set; } = false;
        internal ConfigWindowViewModel ParentVM { get; set; }
        /// <summary>
        /// Set only by CancelCommand and checked only between steps. A step that has already
        /// started runs to completion before the window closes.
        /// </summary>
        internal bool IsCancelling { get; set; } = false;

        private bool isBusy = false;

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                Notify(nameof(IsBusy));
            }
        }

        private ConfigureStepEnum currentStep = ConfigureStepEnum.None;

        /// <summary>
        /// The five weight properties are derived from this value, so each of them is notified here
        /// too.
        /// </summary>
        public ConfigureStepEnum CurrentStep
        {
            get => currentStep;
            set
            {
                currentStep = value;
                Notify(nameof(CurrentStep));
                Notify(nameof(CheckAccountExistsWeight));
                Notify(nameof(CreateAccountWeight));
                Notify(nameof(AddAccountToRolesWeight));
                Notify(nameof(CheckAppExistsWeight));
                Notify(nameof(CreateAppWeight));
            }
        }

        /// <summary>
        /// For example, when CurrentStep is CreateAccount, CheckAccountExistsWeight and
        /// CreateAccountWeight are bold and the other three are normal. When it is None, all five
        /// are normal.
        /// </summary>
        public FontWeight CheckAccountExistsWeight => CurrentStep < ConfigureStepEnum.CheckAccountExists ? FontWeights.Normal : FontWeights.Bold;
        public FontWeight CreateAccountWeight => CurrentStep < ConfigureStepEnum.CreateAccount ? FontWeights.Normal : FontWeights.Bold;
        public FontWeight AddAccountToRolesWeight => CurrentStep < ConfigureStepEnum.AddAccountToRoles ? FontWeights.Normal : FontWeights.Bold;
        public FontWeight CheckAppExistsWeight => CurrentStep < ConfigureStepEnum.CheckAppExists ? FontWeights.Normal : FontWeights.Bold;
        public FontWeight CreateAppWeight => CurrentStep < ConfigureStepEnum.CreateApp ? FontWeights.Normal : FontWeights.Bold;

        // Commands
        // Configure M365 account
        public ICommand ConfigureAccountCommand => new RCommand(() =>
        { 
            IsBusy = true;

            // These locals are captured by every task and continuation in the chain. Each step
            // writes them on a worker thread, and the following continuation reads them only after
            // that task has completed.
            var error = false;
            var accCreated = false;
            string errorDetails = null;
            string appId = null;

            CurrentStep = ConfigureStepEnum.CheckAccountExists;

            // FromCurrentSynchronizationContext is evaluated when ContinueWith is called. That
            // happens in the command handler or in an earlier UI continuation, so every
            // continuation in the chain runs on the UI thread.
            Task.Run(() =>
            {
                try
                {
                    // Check if account already exists:
                    ParentVM.CommunicationManager.ConfigureM365(PolicyManager.Common.M365ConfigureStep.CheckAccountExists, AccessToken, UserName, Password);
                }
                catch (System.Exception checkAccountExistsException)
                {
                    PM.GetLog().Trace(checkAccountExistsException, "CheckAccountExists");
                    error = true;
                    errorDetails = checkAccountExistsException.Message;
                }
            }).ContinueWith((x) =>
            {
                if (error)
                {
                    // On failure the message box has no owner. IsBusy is cleared, Notify("")
                    // refreshes every binding, and the window closes; the later steps are never
                    // started.
                    FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Resources.MessageBoxCaption, errorDetails);
                    IsBusy = false;
                    Notify("");
                    Hwnd?.Close();
                    return;
                }

                if (IsCancelling)
                { 
                    Notify("");
                    Hwnd?.Close();
                    return;
                }

                CurrentStep = ConfigureStepEnum.CreateAccount;
                string userId = null;

                Task.Run(() =>
                {
                    try
                    {
                        // Create account:
                        userId = ParentVM.CommunicationManager.ConfigureM365(PolicyManager.Common.M365ConfigureStep.CreateAccount, AccessToken, UserName, Password);
                    }
                    catch (System.Exception createAccountException)
                    {
                        PM.GetLog().Trace(createAccountException, "CreateM365Account");
                        error = true;
                        errorDetails = createAccountException.Message;
                    }
                }).ContinueWith((x1) =>
                {
                    if (error)
                    {
                        FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Resources.MessageBoxCaption, errorDetails);
                        IsBusy = false;
                        Notify("");
                        Hwnd?.Close();
                        return;
                    }

                    if (IsCancelling)
                    {
                        Notify("");
                        Hwnd?.Close();
                        return;
                    }

                    CurrentStep = ConfigureStepEnum.AddAccountToRoles;
                    // This marks that the account exists from here on. The value is kept even if a
                    // later application step fails, so AccountCreated can end up true while AppId
                    // is empty.
                    accCreated = true;

                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // Configure roles for the account:
                            ParentVM.CommunicationManager.ConfigureM365(PolicyManager.Common.M365ConfigureStep.AddAccountToRoles, AccessToken, UserName, Password);
                        }
                        catch (System.Exception addAccountRolesException)
                        {
                            PM.GetLog().Trace(addAccountRolesException, "AddAccountToRoles");
                            error = true;
                            errorDetails = addAccountRolesException.Message;
                        }
                    }).ContinueWith((x2) =>
                    { 
                        if (error)
                        {
                            FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Resources.MessageBoxCaption, errorDetails);
                            IsBusy = false;
                            Notify("");
                            Hwnd?.Close();
                            return;
                        }

                        if (IsCancelling)
                        {
                            Notify("");
                            Hwnd?.Close();
                            return;
                        }

                        CurrentStep = ConfigureStepEnum.CheckAppExists;

                        Task.Run(() =>
                        {
                            try
                            {
                                // Check if app already exists:
                                appId = ParentVM.CommunicationManager.ConfigureM365(PolicyManager.Common.M365ConfigureStep.CheckApplication, AccessToken, UserName, Password);
                            }
                            catch (System.Exception checkAppExistsException)
                            {
                                PM.GetLog().Trace(checkAppExistsException, "CheckApplication");
                                error = true;
                                errorDetails = checkAppExistsException.Message;
                            }
                        }).ContinueWith((x3) => 
                        {
                            if (error)
                            {
                                FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Resources.MessageBoxCaption, errorDetails);
                                IsBusy = false;
                                Notify("");
                                Hwnd?.Close();
                                return;
                            }

                            // A blank result from the application check is treated as no
                            // application found, which leads to the create step. Any other value
                            // is reused as the application id.
                            if (string.IsNullOrWhiteSpace(appId))
                            {
                                if (IsCancelling)
                                {
                                    Notify("");
                                    Hwnd?.Close();
                                    return;
                                }

                                CurrentStep = ConfigureStepEnum.CreateApp;

                                Task.Run(() =>
                                {
                                    try
                                    {
                                        appId = ParentVM.CommunicationManager.ConfigureM365(PolicyManager.Common.M365ConfigureStep.CreateApplication, AccessToken, UserName, Password);
                                    }
                                    catch (System.Exception createAppException)
                                    {
                                        PM.GetLog().Trace(createAppException, "CreateApplication");
                                        error = true;
                                        errorDetails = createAppException.Message;
                                    }
                                }).ContinueWith(async (x4) => 
                                {
                                    if (error)
                                    {
                                        // On failure the chain still falls through to publish the
                                        // results, so accCreated from the account step and a null
                                        // appId are written to the properties.
                                        FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Resources.MessageBoxCaption, errorDetails);
                                    }
                                    else if (!string.IsNullOrWhiteSpace(appId))
                                    {
                                        accCreated = true;
                                        // Waits 15 seconds without blocking the UI thread after a
                                        // new app is made, before the window closes.
                                        await Task.Delay(15000);
                                    }

                                    IsBusy = false;
                                    AccountCreated = accCreated;
                                    AppId = appId;
                                    Notify("");
                                    Hwnd?.Close();
                                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                            }
                            else
                            {
                                // An existing application counts as success: the id found by the
                                // check is published directly, with no delay.
                                accCreated = true;
                                IsBusy = false;
                                AccountCreated = accCreated;
                                AppId = appId;
                                Notify("");
                                Hwnd?.Close();
                            }
                        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }, () => 
        {
            // Enabled only when a user name and password are present and the chain has not already
            // completed successfully.
            return !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password) && !AccountCreated;
        });

        public ICommand CancelCommand => new RCommand(() =>
        {
            // The question box is owned by this dialog. Only Yes sets the flag, and the running
            // step is not interrupted.
            if (MessageBoxResult.Yes == FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, $"Abort account creation process?"))
            {
                IsCancelling = true;
            }
        },
        () =>
        {
            // Disables cancel once it has been requested, so the question is not asked again.
            return !IsCancelling;
        });
    }
}

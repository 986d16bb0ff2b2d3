/*
 * Loads the stored email settings and sends a test message, bolding each step label in the dialog
 * as that step is reached. The validate command reads the settings on a background task. Back on
 * the UI context, it picks a path from the settings' email type: one path runs three chained
 * server checks, and the other runs only the send. Each check runs off the UI thread, and its
 * continuation is scheduled on the captured synchronization context. There it may show a message
 * box, clear the parent's busy flag and close the window.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static Cyverex.PolicyManagerUI.Dialogs.O365Credentials.SendTestMailViewModel;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    internal sealed class SendTestMailViewModel : VMBase
    {
        /// <summary>
        /// The window closed at the end of every path; the null-conditional close means an unset
        /// window is skipped silently.
        /// </summary>
        public Window Hwnd { get; set; }

        internal bool AccountCreated { get; set; }

        internal ConfigWindowViewModel ParentVM { get; set; }

        /// <summary>
        /// Set only by CancelCommand and never reset. Only ExoTestEmail reads it, so the settings
        /// load and the SMTP path ignore it.
        /// </summary>
        internal bool IsCancelling { get; set; }

        private ConfigureStepEnum currentStep;

        /// <summary>
        /// Member order matters because the weight properties compare with &gt;=, so each step
        /// counts as reached once any later step is set.
        /// </summary>
        internal enum ConfigureStepEnum
        {
            None,
            CheckMailboxExists,
            CheckMailboxRights,
            SendTestEmail
        }

        internal ConfigureStepEnum CurrentStep 
        { 
            get => currentStep;
            set 
            { 
                currentStep = value;
                // The three weight properties are computed from currentStep and raise nothing
                // themselves, so the setter notifies for them.
                Notify(nameof(CurrentStep));
                Notify(nameof(CheckMbxExistsWeight));
                Notify(nameof(CheckMbxRightsWeight));
                Notify(nameof(SendTestMailWeight));
            }
        }

        /// <summary>
        /// Example: with CurrentStep at CheckMailboxRights, this label and the rights label are
        /// bold and the send label stays normal.
        /// </summary>
        public FontWeight CheckMbxExistsWeight => CurrentStep >= ConfigureStepEnum.CheckMailboxExists ? FontWeights.Bold : FontWeights.Normal;

        public FontWeight CheckMbxRightsWeight => CurrentStep >= ConfigureStepEnum.CheckMailboxRights ? FontWeights.Bold : FontWeights.Normal;

        public FontWeight SendTestMailWeight => CurrentStep >= ConfigureStepEnum.SendTestEmail ? FontWeights.Bold : FontWeights.Normal;


        /// <summary>
        /// Validation logic!
        /// </summary>
        public ICommand ValidateAndSendEmailCommand => new RCommand(() =>
        {
            PolicyManagerSettings settins = null;
            string errorDetails = null;
            // Captured here on the UI thread, because FromCurrentSynchronizationContext throws on
            // a pool thread that has no synchronization context.
            var oldCt = TaskScheduler.FromCurrentSynchronizationContext();

            var task = System.Threading.Tasks.Task.Run(() =>
           {
               // Raised from the worker thread and cleared again in every continuation branch that
               // ends the run.
               ParentVM.IsBusy = true;
               try
               {
                   settins = ParentVM.CommunicationManager.GetSettings();
               }
               catch (Exception ex)
               {
                   // Only the message is kept, and the continuation tests it for non-blank text
                   // instead of checking the task's fault state.
                   errorDetails = ex.Message;
               }
           }).ContinueWith((x) =>
           {
               if (!string.IsNullOrWhiteSpace(errorDetails))
               {
                   FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                                      Properties.Resources.MessageBoxCaption,
                                                      errorDetails);
                   ParentVM.IsBusy = false;
                   Notify();
                   Hwnd?.Close();
                   return;
               }

               // Any type other than Exo goes to the SMTP path.
               if(settins.EmailSettingsType == EmailSettingsTypeEnum.Exo)
               {
                   ExoTestEmail();
               }
               else
               {
                   SmtpTestEmail();
               }
           }, oldCt);
        }, () => true);

        /// <summary>
        /// Each CheckSettings call starts inside the previous call's continuation, so a later check
        /// runs only after the earlier one did not report failure.
        /// </summary>
        private void ExoTestEmail()
        {
            ExtResult rslt = null;

            // Set on the UI thread before the worker starts, so the first label turns bold at
            // once.
            CurrentStep = ConfigureStepEnum.CheckMailboxExists;
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                ParentVM.IsBusy = true;
                rslt = ParentVM.CommunicationManager.CheckSettings("EmailSettingsEnsureMailbox", string.Empty);
            }).ContinueWith((x1) =>
            {
                // rslt?.Result is a nullable bool, so a null rslt gives null, which is not equal
                // to false, and the flow goes on as if the check passed.
                if (rslt?.Result == false)
                {
                    FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                                       Properties.Resources.MessageBoxCaption,
                                                       rslt?.Details);
                    // A failed check ends the run here, and the later steps are never scheduled.
                    ParentVM.IsBusy = false;
                    Notify();
                    Hwnd?.Close();
                }
                else
                {
                    // Cancelling takes effect only between steps.
                    if (IsCancelling)
                    {
                        ParentVM.IsBusy = false;
                        Notify();
                        Hwnd?.Close();
                        return;
                    }

                    CurrentStep = ConfigureStepEnum.CheckMailboxRights;
                    // This continuation already runs on the UI context, so capturing here yields
                    // that same context for the next step.
                    var oldCt = TaskScheduler.FromCurrentSynchronizationContext();
                    var rightsTask = System.Threading.Tasks.Task.Run(() =>
                    {
                        rslt = ParentVM.CommunicationManager.CheckSettings("EmailSettingsEnsureMailboxAccess", string.Empty);
                    }).ContinueWith((x2) =>
                    {
                        if (rslt?.Result == false)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                                               Properties.Resources.MessageBoxCaption,
                                                               rslt?.Details);
                            ParentVM.IsBusy = false;
                            Notify();
                            Hwnd?.Close();
                        }
                        else
                        {
                            if (IsCancelling)
                            {
                                ParentVM.IsBusy = false;
                                Notify();
                                Hwnd?.Close();
                                return;
                            }

                            CurrentStep = ConfigureStepEnum.SendTestEmail;
                            var oldCt1 = TaskScheduler.FromCurrentSynchronizationContext();
                            var task1 = System.Threading.Tasks.Task.Run(() =>
                            {
                                // The same key the SMTP path sends, so both paths finish with an
                                // identical send check.
                                rslt = ParentVM.CommunicationManager.CheckSettings("TestSendEmail", string.Empty);
                            }).ContinueWith((x3) =>
                            {
                                if (rslt?.Result == false)
                                {
                                    FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                                                       Properties.Resources.MessageBoxCaption,
                                                                       rslt?.Details);
                                }
                                else
                                {
                                    FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Success,
                                                                              Properties.Resources.MessageBoxCaption,
                                                                              Properties.Resources.MailSuccess);
                                }
                                // Runs after either message box, so the dialog closes whether the
                                // send failed or succeeded.
                                ParentVM.IsBusy = false;
                                Notify();
                                Hwnd?.Close();
                            }, oldCt1);
                        }
                    }, oldCt);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Skips both mailbox checks and goes straight to the send.
        /// </summary>
        private void SmtpTestEmail()
        {
            ExtResult rslt = null;

            // Because the weights compare with >=, this one assignment bolds all three labels.
            CurrentStep = ConfigureStepEnum.SendTestEmail;
            var task = System.Threading.Tasks.Task.Run(() =>
           {
               rslt = ParentVM.CommunicationManager.CheckSettings("TestSendEmail", string.Empty);
           }).ContinueWith((x3) =>
           {
               if (rslt?.Result == false)
               {
                   FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                                      Properties.Resources.MessageBoxCaption,
                                                      rslt?.Details);
               }
               else
               {
                   FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Success,
                                                              Properties.Resources.MessageBoxCaption,
                                                              Properties.Resources.MailSuccess);
               }
               ParentVM.IsBusy = false;
               Notify();
               Hwnd?.Close();
           }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public ICommand CancelCommand => new RCommand(() =>
        {
            // A check already in flight still completes. Only ExoTestEmail reads the flag
            // afterwards, and this command's can-execute then turns false.
            IsCancelling = true;
        },
        () => !IsCancelling);
    }
}

/*
 * Backs the dialog that adds a managed AD forest. It collects a domain controller, a user name, a
 * password and an option from ExchangeManagementOptions. OK is enabled only when the three text
 * fields are non-blank. On OK, a background task trims the values, passes the password through the
 * DiffieHellman helper, serializes them to XML and sends the result through the root node's
 * communication manager. A continuation on the calling thread clears the busy flag, then either
 * closes the window with a true DialogResult or shows the returned details or exception message.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    internal class AddManagedForestVM : VMBase
    {
        private ManagedDomainsVM parentControlVm = null;
        public Window Hwnd { get; set; }
        private string userName;
        private string userPassword;
        private string forestDC;
        private ManagedForestsOptions exchangeManagement;
        private bool isBusy;
        public string Caption
        {
            get
            {
                return "Add new AD forest";
            }
        }

        /// <summary>
        /// Static, so every dialog instance binds to the same collection. Each key is the resource
        /// text shown to the user, and each value is the option stored in ExchangeManagement.
        /// </summary>
        public static MTObservableCollection<KeyValuePair<string, ManagedForestsOptions>> S_exchangeManagementOptions =
            new MTObservableCollection<KeyValuePair<string, ManagedForestsOptions>>()
            { 
                    new KeyValuePair<string, ManagedForestsOptions>(Resources.ExchangeMgmtOption_Disabled, ManagedForestsOptions.Disabled),
                    new KeyValuePair<string, ManagedForestsOptions>(Resources.ExchangeMgmtOption_DirectAttributesUpdate, ManagedForestsOptions.DirectAttributesUpdate)
            };

        public AddManagedForestVM(Window hwnd, ManagedDomainsVM controlVm)
        {
            this.Hwnd = hwnd;
            this.parentControlVm = controlVm;
            // Defaults to Disabled so the option selector starts with a valid selection.
            ExchangeManagement = ManagedForestsOptions.Disabled;
        }

        public ICommand GoToKb4411856186893
        {
            get
            {
                return new RCommand(() =>
                                    {
                                        // Hands the fixed support article address to the operating
                                        // system, which opens it with the default handler.
                                        Process.Start("https://support.vendor.example/hc/en-us/articles/4411856186893");
                                    }
                                   , () => true);
            }
        }
        public Visibility ExchangeLabelManagementVisibility
        {
            get
            {
                // The label is hidden only when the parent view model's window is a
                // ConfigurationWizard. A null parent or any other window type keeps it visible.
                if (parentControlVm != null) 
                {
                    if (parentControlVm.Hwnd is ConfigurationWizard) return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public string UserName
        {
            get { return userName; }
            set
            {
                userName = value;
                Notify("UserName");
            }
        }

        public string UserPassword
        {
            get { return userPassword; }
            set
            {
                userPassword = value;
                Notify("UserPassword");
            }
        }

        public string ForestDC
        {
            get { return forestDC; }
            set
            {
                forestDC = value;
                Notify("ForestDC");
            }
        }

        public ManagedForestsOptions ExchangeManagement
        {
            get { return exchangeManagement; }
            set
            {
                exchangeManagement = value;
                Notify("ExchangeManagement");
            }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                Notify(() => IsBusy);
            }
        }


        public MTObservableCollection<KeyValuePair<string, ManagedForestsOptions>> ExchangeManagementOptions
        {
            get
            {
                return S_exchangeManagementOptions;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // OK does not close the window by itself; the window closes only in the
                    // continuation, after a successful result.
                    CheckData();
                }, IsOKEnabled);
            }
        }

        private bool IsOKEnabled()
        {
            return !string.IsNullOrWhiteSpace(ForestDC) && !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(UserPassword);
        }

        private void CheckData()
        {
            // Both lambdas capture this local. The background task assigns it and the continuation
            // reads it, so null there means no result was produced.
            ExtResult rslt;
            try
            {
                rslt = null;
                Task.Factory.StartNew(() =>
                {
                    IsBusy = true;
                    AddManagedForestsParamsStorage ps = new AddManagedForestsParamsStorage
                    {
                        UserName = UserName?.Trim(),
                        PwdEnc = DiffieHellman.EcDiffieHellman(UserPassword?.Trim()),
                        Dc = ForestDC?.Trim(),
                        ExchOpt = ExchangeManagement
                    };

                    ConfigWindowViewModel cm = RootNode.GetRootNode().ParentVM;
                    // The request has the form "AddForest~" followed by the serialized parameters,
                    // and it is sent with the "PM.Ext.AD" identifier. The returned ExtResult
                    // carries a Result flag and Details text.
                    rslt = cm.CommunicationManager.CheckSettings("PM.Ext.AD", "AddForest~" + ps.ToXml());
                }).ContinueWith(x =>
                {
                    IsBusy = false;
                    // If the background task threw, rslt stays null and the error is shown here.
                    // The catch below only sees exceptions raised while starting the task.
                    if (x.IsFaulted)
                    {
                        FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, x.Exception.GetBaseException().Message);
                    }
                    if (rslt != null)
                    {
                        if (rslt.Result)
                        {
                            // Setting DialogResult to true gives the caller's ShowDialog a true
                            // result.
                            Hwnd.DialogResult = true;
                            Hwnd.Close();
                        }
                        else
                        {
                            FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, rslt.Details);
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }
    }
}

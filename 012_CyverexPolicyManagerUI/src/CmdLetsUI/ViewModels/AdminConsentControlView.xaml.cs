/*
 * Backs an admin-consent panel with a tenant id, app id, authority URL and user name, plus a list
 * of AdminConsentNode rows. Setting ConfigurationXml parses JSON as CheckConsentResult and, when
 * ApiConsent is present, builds one Microsoft Graph row; the grid visibility properties follow
 * from whether rows exist. The refresh and register commands delegate to ParentVm and then raise
 * change notifications on both view models. The copy-link command builds an OAuth2 authorize URL
 * from the four string properties and copies it to the clipboard. Each of those four setters
 * re-raises the command and its visibility, so the button appears once all four are non-blank.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Newtonsoft.Json;
using System.Windows.Forms;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Forms.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class AdminConsentControlViewModel : INotifyPropertyChanged
    {
        private string _tenantId;
        private string _azureAppId;
        private string _azureAuthUrl;
        private string _username;
        private string _configXml;

        /// <summary>
        /// The command and visibility notifications are raised here because both depend on all four
        /// strings.
        /// </summary>
        public string TenantId
        {
            get { return _tenantId; }
            set
            {
                _tenantId = value;
                OnNotifyPropertyChanged("TenantId");
                OnNotifyPropertyChanged("CopyConsentLinkCommand");
                OnNotifyPropertyChanged("CopyConsentLinkCommandVisibility");
            }
        }

        public string AzureAppId
        {
            get { return _azureAppId; }
            set
            {
                _azureAppId = value;
                OnNotifyPropertyChanged("AzureAppId");
                OnNotifyPropertyChanged("CopyConsentLinkCommand");
                OnNotifyPropertyChanged("CopyConsentLinkCommandVisibility");
            }
        }

        public string AzureAuthUrl
        {
            get { return _azureAuthUrl; }
            set
            {
                _azureAuthUrl = value;
                OnNotifyPropertyChanged("AzureAuthUrl");
                OnNotifyPropertyChanged("CopyConsentLinkCommand");
                OnNotifyPropertyChanged("CopyConsentLinkCommandVisibility");
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                OnNotifyPropertyChanged("Username");
                OnNotifyPropertyChanged("CopyConsentLinkCommand");
                OnNotifyPropertyChanged("CopyConsentLinkCommandVisibility");
            }
        }



        public event PropertyChangedEventHandler PropertyChanged;
        public void OnNotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public Visibility MainGridVisibility
        {
            // A null or empty Children list collapses the main grid.
            get { return Children != null && Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility MainGridNoDataVisibility
        {
            // Always the opposite of MainGridVisibility, so exactly one of the two grids is
            // visible.
            get { return MainGridVisibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ICommand RefreshAdminConsent
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // With no ParentVm the command does nothing.
                        if (ParentVm != null)
                        {
                            ParentVm.UpdateAdminConsentControlVM();
                            ParentVm.OnNotifyPropertyChanged("IsBusy");
                            OnNotifyPropertyChanged("IsBusy");
                            // An empty property name tells WPF bindings that every property may
                            // have changed.
                            ParentVm.OnNotifyPropertyChanged("");
                            OnNotifyPropertyChanged("");
                        }
                    },
                    () =>
                    {
                        // Needs a non-blank Username and no row with a grant in progress; a null
                        // Children makes Any yield null, which passes the "!= true" test.
                        return !string.IsNullOrWhiteSpace(Username) && Children?.Any(z => z.IsGrantInProgress) != true;
                    });
            }
        }

        public ICommand RegisterAzureApp
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (ParentVm != null)
                        {
                            ParentVm.RegisterAzureApplication();
                            ParentVm.OnNotifyPropertyChanged("IsBusy");
                            OnNotifyPropertyChanged("IsBusy");
                            ParentVm.OnNotifyPropertyChanged("");
                            OnNotifyPropertyChanged("");
                        }
                    },
                    () =>
                    {
                        return !string.IsNullOrWhiteSpace(Username) && Children?.Any(z => z.IsGrantInProgress) != true;
                    });
            }
        }


        public Visibility CopyConsentLinkCommandVisibility
        {
            get
            {
                // Uses the same four checks as CanCopyConsentLinkCommand, so the button is visible
                // exactly when the command can run.
                return !string.IsNullOrWhiteSpace(Username) &&
                    !string.IsNullOrWhiteSpace(AzureAppId) &&
                     !string.IsNullOrWhiteSpace(TenantId) &&
                     !string.IsNullOrWhiteSpace(AzureAuthUrl) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public ICommand CopyConsentLinkCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // The values are checked again at run time, because they may have changed
                        // since CanExecute was evaluated.
                        if (string.IsNullOrWhiteSpace(Username) ||
                            string.IsNullOrWhiteSpace(AzureAppId) ||
                            string.IsNullOrWhiteSpace(TenantId) ||
                            string.IsNullOrWhiteSpace(AzureAuthUrl))
                        {
                            return;
                        }
                        string url = AzureAuthUrl +
                                     "/" + TenantId +
                                     "/oauth2/v2.0/authorize?scope=https%3A%2F%2Fgraph.microsoft.com%2F.default+openid+profile+offline_access&client_id=" + AzureAppId + "&redirect_uri=http%3A%2F%2Flocalhost%3A7888%2F&prompt=consent&response_type=code&login_hint=" + Uri.EscapeDataString(Username);
                        // If the clipboard write fails, its message is shown as an error and the
                        // success box is skipped.
                        try { Clipboard.SetText(url); }
                        catch (Exception e) { FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, e.Message); return; }
                        FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, "Success");
                    },
                    CanCopyConsentLinkCommand);
            }
        }

        public bool CanCopyConsentLinkCommand()
        {
            return !string.IsNullOrWhiteSpace(Username) &&
                   !string.IsNullOrWhiteSpace(AzureAppId) &&
                   !string.IsNullOrWhiteSpace(TenantId) &&
                   !string.IsNullOrWhiteSpace(AzureAuthUrl);
        }

        /// <summary>
        /// Returns true only when GrantConsent returns a non-blank principal; a blank tenant or app
        /// id skips the call, and any exception it throws yields false.
        /// </summary>
        public bool GrandAdminConsent(AdminConsentNode node)
        {
            string userPrincipal = null;

            if (!string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(AzureAppId))
            {
                try
                {
                    userPrincipal = M365Authenticator.GrantConsent(TenantId, Username, AzureAppId);
                }
                catch (Exception)
                {
                }
            }

            return !string.IsNullOrWhiteSpace(userPrincipal);
        }

        public List<AdminConsentNode> Children { get; set; }

        public string InitCheckedItems
        {
            get; set;
        }

        public ParameterExtViewModel ParentVm { get; set; }

        public AdminConsentControlViewModel()
        {
            Children = new List<AdminConsentNode>();
        }

        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                _configXml = value;
                try
                {
                    // Children is replaced before parsing, so blank or invalid JSON leaves an
                    // empty list and the no-data grid shows.
                    Children = new List<AdminConsentNode>();
                    if (!string.IsNullOrWhiteSpace(_configXml))
                    {
                        CheckConsentResult consentResult = JsonConvert.DeserializeObject<CheckConsentResult>(_configXml);
                        if (consentResult != null)
                        {
                            if (consentResult.ApiConsent != null)
                            {
                                // Any failed API entry marks the row incomplete; an empty
                                // ApiConsent list still adds the row, with IncompleteConsent
                                // false.
                                bool hasIncompleteConsent = consentResult.ApiConsent.Any(a => !a.Result);
                                Children.Add(new AdminConsentNode
                                {
                                    Id = "https://graph.microsoft.com",
                                    Login = consentResult.User,
                                    APIName = "Microsoft Graph API",
                                    Granted = consentResult.ConsentWasGranted,
                                    IncompleteConsent = hasIncompleteConsent,
                                    RootVM = this
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Invalid json format. Details: " + ex.Message);
                }

                // Notifications go through RunInUIThread.RunIt, and the command properties are
                // included so bound buttons re-evaluate CanExecute against the new Children.
                RunInUIThread.RunIt(() =>
                {
                    OnNotifyPropertyChanged("Children");
                    OnNotifyPropertyChanged("ConfigurationXml");
                    OnNotifyPropertyChanged("MainGridVisibility");
                    OnNotifyPropertyChanged("MainGridNoDataVisibility");
                    OnNotifyPropertyChanged("RefreshAdminConsent");
                    OnNotifyPropertyChanged("RegisterAzureApp");
                    OnNotifyPropertyChanged("");
                });
            }
        }
    }
}

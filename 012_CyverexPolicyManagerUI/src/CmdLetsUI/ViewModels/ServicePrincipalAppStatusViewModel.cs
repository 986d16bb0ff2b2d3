using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.Pages;
using Cyverex.PolicyManagerUI.Utils;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    /// <summary>
    /// Represents ViewModel for the ServicePrincipalAppStatus component.
    /// </summary>
    public sealed class ServicePrincipalAppStatusViewModel : INotifyPropertyChanged
    {
        public ServicePrincipalAppStatusViewModel(ParameterExtViewModel parentVm)
        {
            ParentVm = parentVm;
            // The collection is created once. ConfigurationData clears and refills it rather than
            // replacing it, so bindings keep the same instance.
            Children = new MTObservableCollection<SpStatusNode>();
        }
        /// <summary>
        /// Returns parent control where the component is displayed.
        /// </summary>
        public ParameterExtViewModel ParentVm { get; set; }

        /// <summary>
        /// Gets collection of children from the ConfigurationData string 
        /// responded from the external setting controller 
        /// when the 'Check and refresh API status' is clicked.
        /// </summary>
        public MTObservableCollection<SpStatusNode> Children { get; }

        /// <summary>
        /// Represents visibility of the datagrid that no data mesage.
        /// </summary>
        public Visibility MainGridNoDataVisibility => DataLoading ||
                                                      Children?.Count != 0 ?
                                                      Visibility.Collapsed :
                                                      Visibility.Visible;
        /// <summary>
        /// Represents visibility of the datagrid.
        /// </summary>
        public Visibility MainGridVisibility => DataLoading ||
                                                Children?.Count <= 0 ?
                                                Visibility.Collapsed :
                                                Visibility.Visible;
        /// <summary>
        /// Represents visibility of the data loading message.
        /// </summary>
        public Visibility DataLoadingVisibility => !DataLoading ?
                                                    Visibility.Collapsed :
                                                    Visibility.Visible;
        private bool dataLoading;
        /// <summary>
        /// Gets/sets whether Api status is being loaded.
        /// </summary>
        internal bool DataLoading
        {
            get { return dataLoading; }
            set
            {
                dataLoading = value;
                OnNotifyPropertyChanged(nameof(DataLoading));
                OnNotifyPropertyChanged(nameof(DataLoadingVisibility));
                OnNotifyPropertyChanged(nameof(MainGridVisibility));
                OnNotifyPropertyChanged(nameof(MainGridNoDataVisibility));
            }
        }

        private string configurationData;
        /// <summary>
        /// Gets/sets json configuration string responded from the external setting controller 
        /// when the 'Check and refresh API status' is clicked.
        /// </summary>
        public string ConfigurationData
        {
            get { return configurationData; }
            set
            {
                configurationData = value;

                // The list is cleared first, so blank, null or invalid JSON leaves it empty and
                // the no-data message shows.
                Children.Clear();

                try
                {

                    if (!string.IsNullOrWhiteSpace(configurationData))
                    {
                        // An array is expected. The whole array is deserialized before any node is
                        // added, so malformed text adds nothing. The JSON literal null gives null
                        // and an empty list.
                        PolicyManager.Common.Model.ServicePrincipalAppStatus[] appstats = JsonConvert.DeserializeObject<PolicyManager.Common.Model.ServicePrincipalAppStatus[]>(configurationData);

                        if (appstats != null)
                        {
                            foreach (var appstat in appstats)
                            {
                                Children.Add(new SpStatusNode
                                {
                                    Id = appstat.Id,
                                    APIName = appstat.Name,
                                    Scope = appstat.Scope,
                                    Status = appstat.Status
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After an error the invalid string is still stored, and the notifications
                    // below still fire.
                    MessageBox.Show("Invalid json format. Details: " + ex.Message);
                }

                OnNotifyPropertyChanged(nameof(ConfigurationData));
                OnNotifyPropertyChanged(nameof(Children));
                OnNotifyPropertyChanged(nameof(MainGridNoDataVisibility));
                OnNotifyPropertyChanged(nameof(MainGridVisibility));
            }
        }
        /// <summary>
        /// Requests the status of the Api permissions in the background and displays results.
        /// </summary>
        internal void BeginDataLoad(string option, CancellationToken cancellationToken)
        {
            // While loading, both the grid and the no-data message are hidden.
            DataLoading = true;

            string config = null;

            ExecuteUtils.ExecuteAsyncBackgroundTask(async () =>
            {
                CommunicationMgr communicationManager = CommunicationMgr.GetCommunicationManager(true);
                // A blank option skips the request. config stays null, which clears the list.
                if (!String.IsNullOrWhiteSpace(option))
                {
                    config = await communicationManager.GetParameterContentAsync(option, cancellationToken);
                }
            },
            (task, ex) =>
            {
                // This is reset whatever the outcome. After an exception, ConfigurationData and
                // Children keep their previous content.
                DataLoading = false;

                if (ex == null)
                {
                    ConfigurationData = config;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Occurs whenever when properties were changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the subscribers and raises <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        public void OnNotifyPropertyChanged(string propertyName)
        {
            // The handler is copied so that an unsubscribe between the check and the call cannot
            // cause a null reference.
            var e = PropertyChanged;

            if (e != null)
            {
                e(this, new PropertyChangedEventArgs(propertyName));
            }
        }       
    }
}

/*
 * Lets the user pick a domain controller for one domain. The controllers are loaded in the
 * background when the window opens and shown in a grid sorted by Fqdn and filtered by text; the
 * user can also unlock the field and type a name. The Loaded handler calls FillDCs, so the
 * DataContext must already be a SelectDCDialogViewModel by then. Picking a row copies its Fqdn
 * into SelectedDC, which enables OK. OK runs a remote settings check in a background task and
 * closes with DialogResult true only when that check reports success. IsBusy is raised around both
 * background tasks and is reset in continuations on the UI context.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.CommonUI;


namespace Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog
{
    /// <summary>
    /// Interaction logic for SelectDCDialogView.xaml
    /// </summary>
    public partial class SelectDCDialogView : Window
    {
        public SelectDCDialogView()
        {
            this.InitializeComponent();
            // Loading of the controller list waits until the window has loaded and its DataContext
            // is in place.
            this.Loaded += new RoutedEventHandler(this.SelectDCDialogView_Loaded);
        }

        /// <summary>
        /// The direct cast requires the DataContext to be this view model, and it must be set
        /// before the window loads.
        /// </summary>
        private void SelectDCDialogView_Loaded(object sender, RoutedEventArgs e)
        {
            ((SelectDCDialogViewModel)this.DataContext).FillDCs();
        }
    }

    /// <summary>
    /// Wrapper class for DCGridRecord
    /// </summary>
    public class DCGridRecordWraper : DCGridRecord
    {
        /// <summary>
        /// Copies each listed field from the source record, so the grid shows a new object and not
        /// the record passed in.
        /// </summary>
        public DCGridRecordWraper(DCGridRecord obj)
        {
            this.Fqdn = obj.Fqdn;
            this.Description = obj.Description;
            this.IsGlobalCatalog = obj.IsGlobalCatalog;
            this.OperatingSystem = obj.OperatingSystem;
            this.OperatingSystemVersion = obj.OperatingSystemVersion;
            this.IPv4Address = obj.IPv4Address;
            this.IPv6Address = obj.IPv6Address;
            this.Site = obj.Site;
        }
        /// <summary>
        /// Yes/No text form of IsGlobalCatalog for display in the grid.
        /// </summary>
        public string IsGC
        {
            get
            {
                if (IsGlobalCatalog)
                    return "Yes";
                return "No";
            }
        }


    }

    /// <summary>
    /// Begin.Class: SelectDCDialogViewModel.
    /// </summary>
    internal class SelectDCDialogViewModel : VMBase
    {
        /// <summary>
        /// The name that OK validates. It is filled from the grid selection or typed in after
        /// ManualEdit.
        /// </summary>
        private string _selectedDC;
        private string _filterString = string.Empty;
        private string domainName;
        private bool _isReadOnlyDCControl;
        private ICollectionView _dcView;
        private bool _isBusy;
        private DCGridRecord _selDCItem;
        public string SelectedDC 
        {
            get
            {
                return _selectedDC;
            }

            set
            {
                _selectedDC = value;
                Notify("SelectedDC");
            }
        }
        
        /// <summary>
        /// Gets or sets the dialog window handle.
        /// </summary>
        private Window Hwnd { get; set; }

        /// <summary>
        /// Only switches the Title and LabelSelectDC texts, and raises no change notice, so it must
        /// be set before bindings read them.
        /// </summary>
        public bool IsSelectGc { get; set; }

        private MTObservableCollection<DCGridRecordWraper> _dcs;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectDCDialogViewModel"/> class.
        /// </summary>
        /// <param name="hwnd">Owner window.</param>
        public SelectDCDialogViewModel(Window hwnd, string domainName)
        { 
            // The name field starts read-only until the ManualEdit command unlocks it.
            this.Hwnd = hwnd;
            _dcs = new MTObservableCollection<DCGridRecordWraper>();
            this.IsReadOnlyDCControl = true;
            this.domainName = domainName;
        }

        public string Title
        {
            get
            {
                if (!IsSelectGc)
                    return "Select DC";
                return "Select GC";

            }
        }

        public string LabelSelectDC
        {
            get
            {
                if (!IsSelectGc)
                    return "Selected DC:";
                return "Selected GC:";
            }
        }

  

        public bool IsReadOnlyDCControl
        {
            get
            {
                return _isReadOnlyDCControl;

            }
            set
            {
                _isReadOnlyDCControl = value;
                Notify("IsReadOnlyDCControl");
            }
        }
        public string FilterString
        {
            get
            {
                return _filterString;
            }
            set
            {
                // The view is refreshed first; then Notify("") is called.
                _filterString = value;
                if (_dcView != null)
                {
                    _dcView.Refresh();
                }
                Notify("");
            }
        }
        /// <summary>
        /// Built once from the default view of DCs, sorted by Fqdn and filtered by DcFilter.
        /// </summary>
        public ICollectionView DcView
        {
            get
            {
                if (_dcView == null)
                {
                    if (_dcs == null)
                        _dcs = new MTObservableCollection<DCGridRecordWraper>();

                    _dcView = CollectionViewSource.GetDefaultView(this.DCs);

                    _dcView.SortDescriptions.Add(new SortDescription
                    {
                        PropertyName = "Fqdn"
                    });
                    _dcView.Filter = this.DcFilter;
                }

                return _dcView;
            }
        }


        /// <summary>
        /// Keeps a row when the filter text occurs in either Fqdn or Description, ignoring case
        /// under the current culture. Example: "dc01" keeps "DC01.example.local".
        /// </summary>
        private bool DcFilter(object item)
        {
            var dcItem = (DCGridRecordWraper)item;
            if (dcItem == null)
                return false;
            
            return  dcItem.Fqdn.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1 ||
                   (dcItem.Description.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
        }

        public void FillDCs()
        {
            // FromCurrentSynchronizationContext captures the context of the calling thread, so
            // this must be called on the UI thread, as it is from the Loaded handler.
            try
            {
                Task.Factory.StartNew(() =>
                {
                    IsBusy = true;
                    // The list is cleared before fetching, so each call replaces the rows rather
                    // than adding to them.
                    _dcs.Clear();
                    var rn = RootNode.GetRootNode();
                    // Controllers are fetched for the domain given to the constructor, with no
                    // flags; a null or empty result leaves the grid empty.
                    var lst = rn.CommunicationManager.GetDCsbyDomain(domainName, DcFlagsEnum.None);
                    if (lst != null && lst.Count > 0)
                    {
                        foreach (var item in lst)
                        {
                            _dcs.Add(new DCGridRecordWraper(item));
                        }
                    }
                }).ContinueWith((x) => { IsBusy = false; }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception)
            {
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Notify("IsBusy");
            }
        }

        /// <summary>
        /// A selected row copies its Fqdn into SelectedDC; clearing the selection empties
        /// SelectedDC, which disables OK.
        /// </summary>
        public DCGridRecord SelDCItem
        {
            get
            {
                return _selDCItem;
            }
            set
            {
                _selDCItem = value;

                if (_selDCItem != null)
                {
                    SelectedDC = _selDCItem.Fqdn; 
                }
                else
                {
                    SelectedDC = string.Empty; 
                }
                
                Notify("SelDCItem");
            }
        }

        public ICommand ManualEdit
        {
            get
            {
                // Unlocks the name field so a controller not in the list can be typed in.
                return new RCommand(() => { IsReadOnlyDCControl = false; }, () => { return true; });
            }
        }


        public MTObservableCollection<DCGridRecordWraper> DCs
        {
            get
            {
                return _dcs;
            }
        }

        private bool IsOKEnabled()
        {
            // OK is enabled only when SelectedDC holds non-whitespace text.
            return !String.IsNullOrWhiteSpace(this.SelectedDC);
        }

        /// <summary>
        /// Gets the command to use when the OK button is clicked.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                        try
                        {
                            // rslt is written inside the background task and read in the
                            // continuation, which runs only after that task has ended.
                            ExtResult rslt  = null;
 
                            Task.Factory.StartNew(() =>
                            {
                                this.IsBusy = true;
                                var pmvm = RootNode.GetRootNode().ParentVM;
                                // The check argument joins the domain and the controller with the
                                // separators shown. The controller is trimmed and all of its
                                // spaces are removed. Example: domain "corp.local" and " dc
                                // 01.corp.local " give "CheckADWS~corp.local#~#dc01.corp.local".
                                rslt = pmvm.CommunicationManager.CheckSettings("PM.Ext.AD", "CheckADWS~" + this.domainName + "#~#" + SelectedDC.Trim().Replace(" ", ""));
                            }).ContinueWith((x) => { 
                                // Runs on the UI context. A fault shows the base exception message
                                // and keeps the dialog open. A true Result closes with
                                // DialogResult true; a false Result shows Details; a null result
                                // does nothing.
                                this.IsBusy = false;
                                if (x.IsFaulted)
                                {
                                    FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Warning, Resources.MessageBoxCaption, x.Exception.GetBaseException().Message);
                                    return;
                                }
                                if (rslt != null)
                                {
                                    if (rslt.Result)
                                    {
                                        Hwnd.DialogResult = true;
                                        Hwnd.Close();
                                    }
                                    else
                                    {
                                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Warning, Resources.MessageBoxCaption, rslt.Details);
                                    }
                                }
                               
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                            
                            
                        }
                        catch (Exception ex)
                    {
                            // Reached only for exceptions raised while starting the task.
                            // Exceptions inside the task are handled by the continuation through
                            // IsFaulted.
                            FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Warning, Resources.MessageBoxCaption, ex.Message);
                        }

                },
                IsOKEnabled);
            }
        }

        /// <summary>
        /// End.Class: SelectDCDialogViewModel.
        /// </summary>
    }
}

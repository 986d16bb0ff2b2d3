/*
 * A dialog view model that loads license plan definitions on a worker task, filters out plans
 * whose ids are already taken and shows the rest as a sortable, filterable list. Each
 * LicensePlanItem keeps a reference to its parent view model, so that toggling a row makes the
 * parent re-raise TopInfo and the selected count stays current. The constructor starts the load,
 * and a UI-context continuation clears the busy flag and reports any error. OK is available only
 * when the view model is not busy and at least one row is selected. Hwnd must be assigned before
 * OK or Cancel runs, because both commands close that window.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    public class LicensePlanItem : VMBase
    {
        /// <summary>
        /// The parent may be null, in which case selection changes raise only this item's own
        /// notification.
        /// </summary>
        public LicensePlanItem(VMBase parent)
        {
            _parent = parent;
        }

        private VMBase _parent = null;

        private bool _isSelected = false;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            // Raises IsSelected first, then asks the parent to raise "TopInfo", so the
            // "all/selected" header is recomputed on every toggle.
            set
            {
                _isSelected = value;
                Notify(() => IsSelected);
                if (_parent != null)
                {
                    _parent.Notify("TopInfo");
                }
            }
        }

        public string SkuId { get; set; }
        public string Name { get; set; }
    }


    public class LicenseProfilesSelectPlanVM : VMBase
    {
        public ConfigFileRootNode Licenseinfo
        {
            get
            {
                return _licenseinfo;
            }
        }

        private ConfigFileRootNode _licenseinfo;

        public Window Hwnd
        {
            get;
            set;
        }

        private ConfigWindowViewModel _parentVM;

        /// <summary>
        /// Passes the total count first and the selected count second to the resource format; for
        /// example, 5 rows with 2 checked gives the arguments 5 and 2.
        /// </summary>
        public string TopInfo
        {
            get 
            {
                int allCount = 0;
                if (LicensesItems != null)
                {
                    allCount = LicensesItems.Count;
                }
                int selectedCount = LicensesItems.Count(x => x.IsSelected == true);
                return string.Format(Properties.Resources.Format_TopLead_SelectPlan, allCount, selectedCount); 
            }
        }

        private string _errorMessage;

        /// <summary>
        /// Ids to leave out of the list; null means nothing is skipped. List.Contains uses ordinal
        /// string equality, so the match is case-sensitive.
        /// </summary>
        private List<string> _alreadyAdded;

        /// <summary>
        /// Clears the rows and the previous error on the calling thread, then reads and parses the
        /// definitions on a worker task, adding rows from that worker thread.
        /// </summary>
        private void DoRefreshItems()
        {
            LicensesItems.Clear();
            _errorMessage = string.Empty;

            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                try
                {
                    string licensingInfo = ParameterExtViewModel.GetHeavyParameter("Office365_LicenseDef", true);

                    if (!string.IsNullOrWhiteSpace(licensingInfo))
                    {
                        // Carriage returns, line feeds and spaces are stripped from both ends
                        // before the text is parsed as XML.
                        _licenseinfo = ConfigFileRootNode.FromXml(licensingInfo.Trim(new char[] { '\r', '\n', ' ' }));
                        if (_licenseinfo != null)
                        {
                            if (_licenseinfo.Children != null && _licenseinfo.Children.Count > 0)
                            {
                                foreach (ConfigFileNode cfn in _licenseinfo.Children)
                                {
                                    if (_alreadyAdded != null)
                                    {
                                        if (_alreadyAdded.Contains(cfn.Id))
                                        {
                                            continue;
                                        }
                                    }
                                    // Every row starts unselected and gets this view model as its
                                    // parent; setting IsSelected in the initializer already raises
                                    // TopInfo during the load.
                                    LicensesItems.Add(new LicensePlanItem(this) {  SkuId = cfn.Id, Name = cfn.Name, IsSelected = false});
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception whose message contains "net.tcp:" is replaced by a fixed
                    // permission/service message; any other exception shows its own message.
                    if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                    {
                        _errorMessage = "You do not have the necessary permissions to access the web console or there is a problem with the administration service.";
                    }
                    else
                    {
                        _errorMessage = ex.Message;
                    }
                }
            })
            .ContinueWith(x =>
            {
                // The scheduler is captured when DoRefreshItems is called, so this block runs on
                // the caller's context. Because the task body catches its own exceptions, this
                // block runs after both success and failure.
                IsBusy = false;
                Notify("TopInfo");
                if (!string.IsNullOrWhiteSpace(_errorMessage))
                {
                    // On error, any rows added before the failure are removed, so the list is
                    // never left partly filled.
                    LicensesItems.Clear();
                    FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error, Resources.MessageBoxCaption, CommunicationMgr.LimitText(_errorMessage));
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// The collection is created before the refresh because DoRefreshItems clears it at its
        /// first step.
        /// </summary>
        public LicenseProfilesSelectPlanVM(ConfigWindowViewModel parentVM, List<string> alreadyAdded)
        {
            _alreadyAdded = alreadyAdded;
            _parentVM = parentVM;
            LicensesItems = new MTObservableCollection<LicensePlanItem>();
            DoRefreshItems();
        }

        private Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);
        public Thickness MarginHelp
        {
            get
            {
                return defaultHelpMargin;
            }
        }

        public Visibility HelpVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        public ICommand HelpUrl
        {
            get
            {
                // Opens the help page through the shell's default handler; the command can always
                // execute.
                return new RCommand(() =>
                {
                    Process.Start("https://support.example/hc/en-us/articles/360022433232#h_01ET8QDWXH0MPPCR5EXCV9TQF0");
                },
                () =>
                {
                    return true;
                });
            }
        }

        public MTObservableCollection<LicensePlanItem> LicensesItems { get; set; }

        private ICollectionView _licesnesViews;
        /// <summary>
        /// Built lazily on first read over LicensesItems, sorted ascending by Name and filtered by
        /// FilterRules. Replacing LicensesItems later does not rebuild this view.
        /// </summary>
        public ICollectionView LicensesViews
        {
            get
            {
                if (_licesnesViews == null)
                {
                    if (LicensesItems == null)
                    {
                        LicensesItems = new MTObservableCollection<LicensePlanItem>();
                    }
                    _licesnesViews = CollectionViewSource.GetDefaultView(LicensesItems);
                    _licesnesViews.SortDescriptions.Add(new SortDescription() { PropertyName = "Name" });
                    _licesnesViews.Filter = FilterRules;
                }
                return _licesnesViews;
            }
        }

        private string _filterString;
        public string FilterString
        {
            get { return _filterString; }
            // Refreshes the view only if it has already been built; before that, the filter is
            // applied when the view is created.
            set
            {
                _filterString = value;
                Notify(() => FilterString);
                if (_licesnesViews != null)
                {
                    _licesnesViews.Refresh();
                }
            }
        }

        /// <summary>
        /// Keeps a row when the filter is blank, or when it is a case-insensitive substring of Name
        /// or SkuId. For example, "e3" keeps a row named "Plan E3" and hides one named "Plan P1".
        /// </summary>
        private bool FilterRules(object item)
        {
            LicensePlanItem lpi = (LicensePlanItem)item;
            if (lpi == null)
                return false;

            bool retVal = true;
            if (!string.IsNullOrWhiteSpace(FilterString))
            {
                retVal =  ((lpi.Name != null) && lpi.Name.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1) ||
                            ((lpi.SkuId != null) && (lpi.SkuId.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
            }
            return retVal;
        }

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
                Notify(() => IsBusy);
            }
        }

        #region Commands

        /// <summary>
        /// False while loading, when the collection is null, or when no row is checked.
        /// </summary>
        private bool CanOKCommand()
        {
            if (!IsBusy)
            {
                if (LicensesItems != null)
                {
                    return LicensesItems.Any(z => z.IsSelected == true);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                // Checks the selection again, then sets DialogResult to true before closing, so
                // the caller sees a confirmed result. A new command object is created each time
                // the property is read.
                return new RCommand(() =>
                {
                    if (LicensesItems != null)
                    {
                        if (LicensesItems.Any(z => z.IsSelected == true))
                        {
                            Hwnd.DialogResult = true;
                            Hwnd.Close();
                        }
                    }
                },
                () => CanOKCommand());
            }
        }
        public ICommand CancelCommand
        {
            get
            {
                // Closes without setting DialogResult and is disabled while busy.
                return new RCommand(() =>
                {
                    Hwnd.Close();
                },
                () => !IsBusy);
            }
        }
        #endregion
    }
}

/*
 * Backs a grid-based editor for a list of forest mappings, where each entry holds a forest name, a
 * GC value, credentials, a web portal URL and a web query id. Assigning ItemsXml parses XML into
 * row view models. The Add, Edit, Remove and Import commands change those rows, and so do property
 * sets on rows whose RootVM is set; each path calls Update, which reserializes the rows into
 * ResultItemsXml. Because Items is a plain list, each change is followed by a Refresh of the
 * sorted CollectionView. Forest names act as the key: Add, Edit and Import compare them
 * case-insensitively, while Remove matches them exactly.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common.CrossServiceSearch;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Dialogs.ForestMapping;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using IO = System.IO;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class ForestMappingViewModel : INotifyPropertyChanged, IDataGridSelectedItems
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local before the null check, so a subscriber that detaches
        /// between the check and the call cannot cause a null invocation. An empty name, as passed
        /// by Remove and Export, tells WPF bindings that every property changed.
        /// </summary>
        private void OnNotifyPropertyChanged([CallerMemberName] string propertyName="") 
        { 
            PropertyChangedEventHandler handler = PropertyChanged; 
            if (handler != null) 
                handler(this, new PropertyChangedEventArgs(propertyName)); 
        }

        #region Data Members

        /// <summary>
        /// Tied to the current Items list. ItemsXml replaces it with the default view of the new
        /// list; otherwise it is created lazily by the CollectionView getter.
        /// </summary>
        private ICollectionView collectionView;
        /// <summary>
        /// Output produced by Update. It is null when there are no rows.
        /// </summary>
        private string resultItemsXml;
        /// <summary>
        /// Raw input last assigned through ItemsXml. Update never rewrites it, so after any edit it
        /// can differ from ResultItemsXml.
        /// </summary>
        private string itemsXml;

        /// <summary>
        /// Current grid selection, read by Edit, Remove and their can-execute checks. A null value
        /// counts as nothing selected, because null?.Count compares false against both 1 and 0.
        /// </summary>
        public IList DataGridSelectedItems { get; set; }
        /// <summary>
        /// Owner window for the message boxes this view model shows. The mapping dialogs take their
        /// owner from RootNode instead.
        /// </summary>
        public Window Hwnd { get; set; }
        /// <summary>
        /// Read only by Export, which takes its default file name from RefRule.RuleName.
        /// </summary>
        public ParameterExtViewModel ParentVM { get; set; }

        /// <summary>
        /// Builds a fresh ForestMappingItemList snapshot by copying the five fields of each row,
        /// serializes it with ToXml and assigns the result through ResultItemsXml so that bindings
        /// are notified. Rows are copied in list order, not in the sorted view order.
        /// </summary>
        internal void Update()
        {
            ForestMappingItemList list = new ForestMappingItemList() { Items = new List<ForestMappingItem>() };
            foreach (ForestMappingItemViewModel itemVM in this.Items)
            {
                ForestMappingItem item = new ForestMappingItem()
                {
                    Forest = itemVM.Forest,
                    GC = itemVM.GC,
                    Credentials = itemVM.Credentials,
                    WebPortalUrl = itemVM.WebPortalUrl,
                    WebQueryId = itemVM.WebQueryId,
                };

                list.Items.Add(item);
            }

            // With zero rows the result is null rather than XML for an empty list; with one or
            // more rows it is the ToXml output.
            this.ResultItemsXml = list.Items.Count > 0 ? list.ToXml() : null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// On first access, wraps Items in its default view and sorts it by Forest, ascending by
        /// default. The view does not track Add or Remove on a plain List, which is why every
        /// change is followed by a Refresh call.
        /// </summary>
        public ICollectionView CollectionView
        {
            get
            {
                if (this.collectionView == null)
                {
                    this.collectionView = CollectionViewSource.GetDefaultView(this.Items);
                    this.collectionView.SortDescriptions.Add(new SortDescription() { PropertyName = "Forest" });
                }
                return this.collectionView;
            }
        }

        public ForestMappingItemViewModel CurrentSelObject { get; set; }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public string ResultItemsXml
        {
            get { return this.resultItemsXml; }
            set 
            {
                this.resultItemsXml = value;
                this.OnNotifyPropertyChanged(nameof(this.ResultItemsXml));
            }
        }

        public string ItemsXml
        {
            get { return this.itemsXml; }
            // Stores the raw string, replaces Items with a new list and parses the XML into it. A
            // null or whitespace value leaves the list empty. A parse error is logged and shown,
            // and Items keeps whatever was added before the error. Both notifications fire even
            // after a failure. ResultItemsXml is not recomputed here.
            set 
            {
                this.itemsXml = value;
                try
                {
                    // A new list instance is created rather than the old one being cleared, and
                    // collectionView is reassigned to that list's default view so that the view
                    // and Items stay in step.
                    this.Items = new List<ForestMappingItemViewModel>();
                    this.collectionView = CollectionViewSource.GetDefaultView(this.Items);

                    ForestMappingItemList list = string.IsNullOrWhiteSpace(value) ?
                        null : ForestMappingItemList.FromXml(value);

                    if (list?.Items != null)
                        foreach (ForestMappingItem item in list.Items)
                        {
                            // RootVM is assigned last. Object initializers assign in order, so the
                            // five earlier sets find RootVM null and do not call Update once per
                            // field during loading.
                            ForestMappingItemViewModel itemVM = new ForestMappingItemViewModel()
                            {
                                Forest = item.Forest,
                                GC = item.GC,
                                Credentials = item.Credentials,
                                WebPortalUrl = item.WebPortalUrl,
                                WebQueryId = item.WebQueryId,
                                RootVM = this,
                            };
                            this.Items.Add(itemVM);
                        }
                }
                catch (Exception ex)
                {
                    PM.GetLog().Trace(ex, "[ItemsXml parse failed]");
                    FlatMessageBoxViewModel.Show(this.Hwnd,
                        MessageBoxType.Error,
                        Properties.Resources.MessageBoxCaption,
                        ex.Message);
                }

                // Notifying Items lets bindings switch to the new list instance.
                this.OnNotifyPropertyChanged(nameof(this.Items));
                this.OnNotifyPropertyChanged(nameof(this.ItemsXml));
            }
        }
        public IList<ForestMappingItemViewModel> Items { get; private set; } = new List<ForestMappingItemViewModel>();

        #endregion

        #region AddCommand
        public ICommand AddCommand
        {
            get
            {
                // Each read of the property builds a new RCommand. The dialog view model is built
                // from null, which makes it a new entry. On OK the dialog's StoreItem is added
                // unless its forest name already exists.
                return new RCommand(() =>
                {
                    ForestMappingDlg w = new ForestMappingDlg();
                    ForestMappingVM vm = new ForestMappingVM(null) { Hwnd = w };
                    w.DataContext = vm;
                    w.Owner = RootNode.GetRootNode().Hwnd;
                    if (w.ShowDialog() == true)
                    {
                        // The comparison ignores case, so "corp.example" and "CORP.EXAMPLE" count
                        // as duplicates, and the error is shown without anything being added.
                        if (this.Items.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Forest, vm.StoreItem.Forest)))
                        {
                            FlatMessageBoxViewModel.Show(this.Hwnd,
                                MessageBoxType.Error,
                                Properties.Resources.MessageBoxCaption,
                                Properties.Resources.ForestMapping_Dialog_ForestAlreadyExists_Error);
                            return;
                        }

                        this.Items.Add(vm.StoreItem);
                        // Update runs before Refresh, so ResultItemsXml already holds the new row
                        // when the view re-sorts.
                        this.Update();
                        this.CollectionView.Refresh();
                    }
                }, () => CanAddCommand());
            }
        }
        /// <summary>
        /// Always true, so Add is enabled at all times.
        /// </summary>
        private bool CanAddCommand()
        {
            return true;
        }
        #endregion

        #region EditCommand
        public System.Windows.Input.ICommand EditCommand
        {
            get
            {
                // Does nothing unless exactly one row of the row type is selected.
                return new RCommand(() =>
                {
                    if (this.DataGridSelectedItems?.Count != 1)
                        return;

                    if (!(this.DataGridSelectedItems[0] is ForestMappingItemViewModel o))
                        return;

                    // The dialog edits a copy that has no RootVM. Changes made in the dialog
                    // therefore trigger no Update, and cancelling leaves the original row
                    // untouched.
                    ForestMappingItemViewModel item = new ForestMappingItemViewModel()
                    {
                        Forest = o.Forest,
                        Credentials = o.Credentials,
                        GC = o.GC,
                        WebPortalUrl = o.WebPortalUrl,
                        WebQueryId = o.WebQueryId,
                    };
                    ForestMappingDlg w = new ForestMappingDlg();
                    ForestMappingVM vm = new ForestMappingVM(item) { Hwnd = w };
                    w.DataContext = vm;
                    w.Owner = RootNode.GetRootNode().Hwnd;
                    if (w.ShowDialog() == true)
                    {
                        // The original row is excluded by reference, so saving with an unchanged
                        // forest name, or one that differs only in case, passes the duplicate
                        // check.
                        if (this.Items.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Forest, vm.StoreItem.Forest) && !ReferenceEquals(o, a)))
                        {
                            FlatMessageBoxViewModel.Show(this.Hwnd,
                                MessageBoxType.Error,
                                Properties.Resources.MessageBoxCaption,
                                Properties.Resources.ForestMapping_Dialog_ForestAlreadyExists_Error);
                            return;
                        }

                        // Each set on o triggers an Update of its own when o.RootVM is set. The
                        // explicit Update below covers rows whose RootVM is null.
                        o.Forest = vm.StoreItem.Forest;
                        o.Credentials = vm.StoreItem.Credentials;
                        // GC is read from the dialog's GCValue, while the other fields come from
                        // StoreItem.
                        o.GC = vm.GCValue;
                        o.WebPortalUrl = vm.StoreItem.WebPortalUrl;
                        o.WebQueryId = vm.StoreItem.WebQueryId;

                        this.Update();
                        this.CollectionView.Refresh();
                    }
                }, () => CanEditCommand());
            }
        }

        private bool CanEditCommand()
        {
            return this.DataGridSelectedItems?.Count == 1;
        }
        #endregion

        #region RemoveCommand
        public ICommand RemoveCommand
        {
            get
            {
                // Removes every selected row after a single confirmation for the whole batch.
                // Errors are shown in a message box rather than propagated.
                return new RCommand(() =>
                {
                    try
                    {
                        if (this.DataGridSelectedItems == null || this.DataGridSelectedItems.Count == 0)
                            return;

                        List<string> delete = new List<string>();
                        // The foreach casts every selected object to the row type, so a selected
                        // object of another type throws and lands in the catch below. Names are
                        // collected first, so the loop over the selection finishes before Items
                        // changes.
                        foreach (ForestMappingItemViewModel o in this.DataGridSelectedItems)
                        {
                            string str = o.Forest;
                            delete.Add(str);
                        }
                        //*** Confirm Delete
                        if (delete.Count > 0)
                        {
                            MessageBoxResult msgboxRes = FlatMessageBoxViewModel.ShowQuestion(this.Hwnd,
                                Properties.Resources.MessageBoxCaption,
                                Properties.Resources.ConfirmDelete);
                            if (msgboxRes != MessageBoxResult.Yes)
                                return;
                        }
                        foreach (string del in delete)
                        {
                            // The match is exact and case-sensitive and takes the first hit. If
                            // two rows share a forest name, each collected name removes one of
                            // them.
                            ForestMappingItemViewModel o = Items.FirstOrDefault(z => z.Forest == del);
                            if (o != null)
                                this.Items.Remove(o);
                        }

                        this.Update();
                        this.CollectionView.Refresh();
                        // Passing an empty name refreshes every binding on this view model.
                        this.OnNotifyPropertyChanged("");
                    }
                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(this.Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ex.Message);
                    }
                }, () => CanRemoveCommand());
            }
        }
        private bool CanRemoveCommand()
        {
            return this.DataGridSelectedItems?.Count > 0;
        }
        #endregion

        #region ExportRulesCommand
        public ICommand ExportRulesCommand
        {
            get
            {
                // Writes all rows to a CSV file chosen by the user. With no rows it returns before
                // any dialog appears.
                return new RCommand(() =>
                {
                    try
                    {
                        if (this.Items == null || this.Items.Count==0)
                            return;

                        List<ForestMappingItem> csvitems = new List<ForestMappingItem>();

                        foreach (ForestMappingItemViewModel itemVM in this.Items.OfType<ForestMappingItemViewModel>())
                        {
                            csvitems.Add(new ForestMappingItem()
                            {
                                Forest = itemVM.Forest,
                                GC = itemVM.GC,
                                Credentials = itemVM.Credentials,
                                WebQueryId = itemVM.WebQueryId,
                                WebPortalUrl = itemVM.WebPortalUrl,
                            });
                        }

                        if (csvitems.Count == 0)
                            return;

                        // Get app.config Export value
                        string delimiter = ConfigurationManager.AppSettings["CSVExportDelimiter"];
                        // The app setting CSVExportDelimiter overrides the comma unless the
                        // setting is missing or whitespace, for example ";" for locales that use a
                        // comma as the decimal mark.
                        string delim = ",";
                        if (!string.IsNullOrWhiteSpace(delimiter))
                            delim = delimiter;

                        // Convert to CSV
                        List<string> lines = new List<string>();
                        // Builds the CSV lines while a wait cursor is displayed.
                        using (WaitCursor wait = new WaitCursor())
                        {
                            lines = ForestMappingItemCsvUtils.ExportToCsv(csvitems, delim);
                        }

                        string targetFolder = string.Empty;
                        try
                        {
                            if (string.IsNullOrWhiteSpace(targetFolder) == false && !Directory.Exists(targetFolder))
                                targetFolder = string.Empty;
                        }
                        catch (Exception exFolder)
                        {
                            PM.GetLog().Trace(exFolder, "Failed export to CSV>>");
                            targetFolder = string.Empty;
                        }

                        SaveFileDialog dlg = new SaveFileDialog
                        {
                            InitialDirectory = targetFolder,
                            FileName = this.ParentVM?.RefRule?.RuleName??"export",
                            DefaultExt = ".csv",
                            Filter = "CSV Files (*.csv)|*.csv"
                        };

                        if (dlg.ShowDialog() == true)
                        {
                            // Encoding.UTF8 writes a byte order mark at the start of the file. An
                            // existing file at the chosen path is overwritten.
                            File.WriteAllLines(dlg.FileName, lines, Encoding.UTF8);

                            // The success message appears only when a file was saved; cancelling
                            // the dialog skips both the write and the message.
                            FlatMessageBoxViewModel.Show(this.Hwnd,
                                MessageBoxType.Success,
                                Properties.Resources.MessageBoxCaption,
                                Properties.Resources.PreviewQueryResults_Filesuccessfullysaved);
                        }

                        this.CollectionView.Refresh();
                        this.OnNotifyPropertyChanged("");
                    }
                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(this.Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ex.Message);
                    }
                }
                , () => this.CanExportRulesCommand());
            }
        }
        private bool CanExportRulesCommand()
        {
            return true;
        }
        #endregion

        #region ImportRulesCommand
        public ICommand ImportRulesCommand
        {
            get
            {
                // Replaces all rows with the contents of a chosen CSV file. Empty or missing files
                // are ignored without a message.
                return new RCommand(()=>
                {
                    try
                    {
                        OpenFileDialog dlg = new OpenFileDialog()
                        {
                            CheckFileExists = true,
                            CheckPathExists = true,
                            DefaultExt = ".csv",
                            Filter = "CSV Files (*.csv)|*.csv"
                        };
                        if (dlg.ShowDialog().GetValueOrDefault())
                        {
                            if (File.Exists(dlg.FileName) && new FileInfo(dlg.FileName).Length > 0)
                            {
                                List<ForestMappingItem> csvitems = null;
                                // The separator is detected from the file itself rather than taken
                                // from the export setting, so files written with another delimiter
                                // can still be read.
                                char sep = CsvUtils.DetectSeparator(dlg.FileName);
                                string sepChar = System.Convert.ToString(sep);
                                using (Cyverex.PolicyManagerUI.CsvReader csv = new CsvReader(new StreamReader(dlg.FileName), true, sep))
                                {
                                    var fieldCount = csv.FieldCount;
                                    var headers = csv.GetFieldHeaders();
                                    // The headers must match the expected columns in number and,
                                    // ignoring case, in name. With five expected columns, a file
                                    // whose five headers include one misspelled name gives an
                                    // intersection of four and fails. Intersect yields distinct
                                    // names, so a repeated header also fails.
                                    if (headers == null || headers.Length != ForestMappingItemCsvUtils.Columns.Length || headers.Intersect(ForestMappingItemCsvUtils.Columns, StringComparer.OrdinalIgnoreCase).Count() != ForestMappingItemCsvUtils.Columns.Length)
                                        throw new Exception(Properties.Resources.ForestMapping_CsvFormat_Error);

                                    csvitems = ForestMappingItemCsvUtils.ImportFromCsv(headers, csv);
                                }

                                // Clearing happens only after the file has been read successfully,
                                // so a header or parse error leaves the existing rows in place.
                                // The import replaces the rows rather than merging with them.
                                this.Items.Clear();
                                if (csvitems != null)
                                    foreach(ForestMappingItem item in csvitems)
                                    {
                                        // Within a single file, a later row with the same forest
                                        // name, compared case-insensitively, replaces the earlier
                                        // one and moves to the end of the list.
                                        ForestMappingItemViewModel itemVM = this.Items.FirstOrDefault(a=> StringComparer.OrdinalIgnoreCase.Equals(a.Forest, item.Forest));
                                        if (itemVM != null)
                                            this.Items.Remove(itemVM);

                                        // As in ItemsXml, RootVM is assigned last so that building
                                        // the row triggers no Update.
                                        this.Items.Add(new ForestMappingItemViewModel()
                                        {
                                            Forest = item.Forest, 
                                            GC = item.GC, 
                                            Credentials = item.Credentials,
                                            WebPortalUrl = item.WebPortalUrl, 
                                            WebQueryId = item.WebQueryId,
                                            RootVM = this,
                                        });
                                    }

                                this.Update();
                                this.CollectionView.Refresh();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(this.Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption,
                            ex.Message);
                    }
                }
                ,()=>this.CanImportRulesCommand());
            }
        }
        private bool CanImportRulesCommand()
        {
            return true;
        }
        #endregion
    }

    /// <summary>
    /// One grid row. Every editable setter stores its value, raises PropertyChanged and, when
    /// RootVM is set, calls RootVM.Update, so edits made through bound cells reserialize the
    /// parent's ResultItemsXml at once.
    /// </summary>
    public class ForestMappingItemViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Private Data members
        private string forest;
        private string credentials;
        private string gc;
        private string webPortalUrl;
        private string webQueryId;
        #endregion

        /// <summary>
        /// Back-reference to the owning list. It is null on the copies that Edit passes to the
        /// dialog, so changes to those copies trigger no Update.
        /// </summary>
        public ForestMappingViewModel RootVM { get; set; }

        #region Public Properties
        /// <summary>
        /// The forest name serves as the row's key in the parent's duplicate checks and removal.
        /// </summary>
        public string Forest
        {
            get { return this.forest; }
            set
            {
                this.forest = value;
                this.OnNotifyPropertyChanged(nameof(this.Forest));
                if (this.RootVM != null)
                    this.RootVM.Update();
            }
        }

        public string Credentials
        {
            get { return this.credentials; }
            set
            {
                this.credentials = value;
                this.OnNotifyPropertyChanged(nameof(this.Credentials));
                // CredentialDisplay depends on Credentials, so a change to Credentials also
                // announces a change to CredentialDisplay.
                this.OnNotifyPropertyChanged(nameof(this.CredentialDisplay));
                if (this.RootVM != null)
                    this.RootVM.Update();
            }
        }

        /// <summary>
        /// Read-only text for the grid. When Credentials starts with the UTF-16 XML declaration
        /// followed by a Credentials element and ends with "/&gt;", the value of its U attribute is
        /// returned. Any other value, or a failure while reading, which is logged, yields the
        /// default-credential text.
        /// </summary>
        public string CredentialDisplay
        {
            get
            {
                string creds = this.Credentials;
                if (creds != null && creds.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && creds.EndsWith("/>"))
                {
                    try
                    {
                        using (System.Xml.XmlReader oCred = System.Xml.XmlReader.Create(new StringReader(creds)))
                        {
                            oCred.ReadToFollowing("Credentials");
                            oCred.MoveToAttribute("U");
                            string username = oCred.ReadContentAsString();

                            return string.Format("{0}", username);
                        }
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "[CredentialDisplay failed]");
                    }
                }

                return "<Use Default Credential>";
            }
        }

        /// <summary>
        /// Setting GC notifies and, when RootVM is set, reserializes the parent, as the other
        /// editable setters do.
        /// </summary>
        public string GC
        {
            get { return this.gc; }
            set 
            {
                this.gc = value;
                this.OnNotifyPropertyChanged(nameof(this.GC));
                if (this.RootVM != null)
                    this.RootVM.Update();
            }
        }

        public string WebPortalUrl
        {
            get { return this.webPortalUrl; }
            set 
            {
                this.webPortalUrl = value;
                this.OnNotifyPropertyChanged(nameof(this.WebPortalUrl));
                if (this.RootVM != null)
                    this.RootVM.Update();
            }
        }

        /// <summary>
        /// Setting WebQueryId notifies and, when RootVM is set, reserializes the parent, as the
        /// other editable setters do.
        /// </summary>
        public string WebQueryId
        {
            get { return this.webQueryId; }
            set 
            {
                this.webQueryId = value;
                this.OnNotifyPropertyChanged(nameof(this.WebQueryId));
                if (this.RootVM != null)
                    this.RootVM.Update();
            }
        }
        #endregion
    }
}

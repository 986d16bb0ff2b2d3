/*
 * Backs a CSV editing dialog. It loads a CSV file, or a template found under the export directory,
 * into a DataTable of string columns and shows it in a grid. The user can add or remove columns
 * and clear rows, and the table is written back as UTF-8 text. Loading and saving run on a
 * background task with IsBusy set, and continuations on the captured synchronization context clear
 * IsBusy and report errors. DataTable events keep RecordsCount and IsDirty current, and IsDirty
 * gates Save and SaveAndClose. Each column also caches its distinct values for the grid's value
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Microsoft.Win32;

namespace Cyverex.PolicyManagerUI.Dialogs.CsvEditor
{
    public class ViewCsvModel : VMBase
    {
        /// <summary>
        /// Used as the search pattern in FillTemplates, so any file whose name ends in "-
        /// Template.csv" is listed as a template.
        /// </summary>
        private const string TemplatePrefix = "*- Template.csv";
        public const string TemplatePrefixFilter = "Template.csv";
        private bool _expandAdvancedSection;
        private DataTable _dataTable;
        private System.Collections.IEnumerable _items;
        private bool _isBusy;
        private string _selectedTemplate;
        private string _lastSelTemplate;
        private ConfigWindowViewModel _parentVm;
        /// <summary>
        /// Maps a column name to a holder whose observable collection lists that column's distinct
        /// values. FillPossbileValues rebuilds it on every load, and GetPossbileValues and UpdatePv
        /// add to it.
        /// </summary>
        private Dictionary<string, PossibleValuesHolder> _cachePossbileValues = new Dictionary<string, PossibleValuesHolder>();
        private readonly MTObservableCollection<TemplateItem> _templatesList = new MTObservableCollection<TemplateItem>();
        private AddRemoveColumnModeEnum _columOpMode;
        private string _addColumnName;
        private string _removeColumnName;
        private bool _addRemoveColumnSectionShowed;
        /// <summary>
        /// Root folder for templates and the default folder of the file dialogs. It comes from the
        /// ContainerForExportFiles setting in the constructor. When it is blank, FillTemplates
        /// lists nothing.
        /// </summary>
        private string _listAndDataDir = string.Empty;
        private bool _isDirty;
        /// <summary>
        /// Input files are decoded with code page 1252 unless a byte order mark says otherwise.
        /// SaveGridData writes UTF-8 with a BOM, so a file saved here is read back as UTF-8.
        /// </summary>
        private const int WIN_1252_CP = 1252;
        /// <summary>
        /// Set after the first successful save. It switches CancelName to the Close caption and is
        /// exposed through WasSave.
        /// </summary>
        private bool _wasSave = false;
        /// <summary>
        /// Shared instance returned by RemoveColumnsList when there are no columns, so callers
        /// never receive null.
        /// </summary>
        private static readonly List<string> EmptyList = new List<string>();
        public Window Hwnd { get; set; }

        /// <summary>
        /// Always returns a non-null collection for the column. On a miss it creates and caches an
        /// empty one, which UpdatePv can later fill. FillPossbileValues replaces all holders, so a
        /// collection returned before a reload is not the one filled afterwards.
        /// </summary>
        public System.Collections.IEnumerable GetPossbileValues(string property)
        {
            if (CachePossbileValues.ContainsKey(property))
            {
                return CachePossbileValues[property].PossibleValues;
            }
            else
            {
                CachePossbileValues[property] = new PossibleValuesHolder(property)
                                                {
                                                    PossibleValues = new System.Collections.ObjectModel.ObservableCollection<string>()
                                                };
                return CachePossbileValues[property].PossibleValues;
            }
        }

        public Dictionary<string, PossibleValuesHolder> CachePossbileValues
        {
            get
            {
                return _cachePossbileValues;
            }
        }

        public ViewCsvWorkingMode WorkingMode { get; set; }
        public string File { get; set; }

        /// <summary>
        /// Returned as a string for direct binding. It is "0" while no table is set and the current
        /// row count otherwise, and is refreshed by the table event handlers below.
        /// </summary>
        public string RecordsCount
        {
            get
            {
                if(GridDataTable == null)
                {
                    return "0";
                }

                return GridDataTable.Rows.Count.ToString();
            }
        }

        /// <summary>
        /// Holds the separator found when a file was loaded, so SaveGridData writes with the same
        /// character. It starts as "," from the constructor.
        /// </summary>
        public string Delimiter { get; set; }
        public string Caption { get; set; }

        public bool ExpandAdvancedSection
        {
            get
            {
                return _expandAdvancedSection;
            }

            set
            {
                _expandAdvancedSection = value;
                Notify(() => ExpandAdvancedSection);
            }
        }
         
        /// <summary>
        /// Fallback file name for template selection in FillTemplates. FillDataGrid also compares
        /// it to decide whether loaded template rows are kept.
        /// </summary>
        public string DefaultTemplate { get; set; }
        public DataTable GridDataTable
        {
            get
            {
                return _dataTable;
            }

            set
            {
                // The previous table is detached and disposed before the new one is attached, so
                // its events can no longer change IsDirty or RecordsCount. The value must not be
                // null, because the handlers below are subscribed without a check.
                if(_dataTable != null)
                {
                    //Unsubscribe
                    _dataTable.RowDeleted -= _dataTable_RowDeleted;
                    _dataTable.RowChanged -= _dataTable_RowChanged;
                    _dataTable.TableNewRow -= _dataTable_TableNewRow;
                    _dataTable.TableCleared -= _dataTable_TableCleared;
                    _dataTable.Initialized -= _dataTable_Initialized; 
                    _dataTable.Dispose();
                }

                _dataTable = value;

                _dataTable.RowDeleted += _dataTable_RowDeleted;
                _dataTable.RowChanged += _dataTable_RowChanged;
                _dataTable.TableNewRow += _dataTable_TableNewRow;
                _dataTable.TableCleared += _dataTable_TableCleared;
                _dataTable.Initialized += _dataTable_Initialized;
            }
        }

        private void _dataTable_Initialized(object sender, EventArgs e)
        {
            Notify(() => RecordsCount);
        }

        private void _dataTable_TableCleared(object sender, DataTableClearEventArgs e)
        {
            Notify(() => RecordsCount);
        }

        /// <summary>
        /// TableNewRow fires when NewRow creates a row, before it is added. The RowChanged raised
        /// by Rows.Add refreshes the count again once the row is actually in the table.
        /// </summary>
        private void _dataTable_TableNewRow(object sender, DataTableNewRowEventArgs e)
        {
            Notify(() => RecordsCount);
        }

        private void _dataTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            // While FillDataGrid adds rows, IsBusy is true, so loading does not mark the data
            // dirty. User edits made while idle do.
            if(!IsBusy)
            {
                IsDirty = true;
            }

            Notify(() => RecordsCount);
        }

        private void _dataTable_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            // Deletions mark the data as changed and refresh the count.
            IsDirty = true;
            Notify(() => RecordsCount);
        }

        public System.Collections.IEnumerable Items
        {
            get
            {
                return _items;
            }

            set
            {
                _items = value;
                Notify(() => Items);
            }
        }

        /// <summary>
        /// Gates most commands. It is set to true before background work starts and back to false
        /// in the continuations, which run on the UI thread.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                _isBusy = value;
                Notify(string.Empty); 
            }
        }
        
        public string SelectedTemplate
        {
            get
            {
                return _selectedTemplate;
            }

            set
            {
                _selectedTemplate = value;
                Notify(() => SelectedTemplate);
            }
        }

        //Atomic list
        public MTObservableCollection<TemplateItem> TemplatesList
        {
            get
            {
                return this._templatesList;
            }
        }

        /// <summary>
        /// Each read of this property builds a new RCommand. Executing it reloads the template list
        /// on a pool thread, and the continuation is scheduled on the synchronization context
        /// captured when the command runs.
        /// </summary>
        public ICommand RefreshTemplatesCommand
        {
            get
            {
                return new RCommand(
                           () =>
                               {
                                   IsBusy = true;
                                   Task.Factory.StartNew(
                                       () =>
                                           {
                                               FillTemplates();
                                           })
                                       .ContinueWith(
                                           x =>
                                               {
                                                   //UI Thread
                                                   IsBusy = false;
                                               },
                                           TaskScheduler.FromCurrentSynchronizationContext());
                               },
                               () =>
                                   {
                                       return !this.IsBusy;
                                   });
            }
        }

        public ICommand OpenFileCommand
        {
            get
            {
                return new RCommand(
                           () =>
                               {
                                   System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
                                                                   {
                                                                       CheckFileExists = true,
                                                                       CheckPathExists = true,
                                                                       InitialDirectory = this._listAndDataDir
                                                                   };

                                   // The CSV_FileFormat resource holds "filter:index". The part
                                   // before the colon becomes the filter, and the optional part
                                   // after it is parsed as the filter index; a non-numeric index
                                   // makes Convert.ToInt32 throw.
                                   string[] filterData =
                                       Resources.CSV_FileFormat.Split(
                                           new char[] { ':' });

                                   if(filterData.Length > 0)
                                   {
                                       openFileDialog.Filter = filterData[0];
                                   }

                                   if(filterData.Length > 1)
                                   {
                                       openFileDialog.FilterIndex =
                                           Convert.ToInt32(filterData[1]);
                                   }

                                   openFileDialog.FileName = File;

                                   if(openFileDialog.ShowDialog(new Wpf32Window(Hwnd)) == DialogResult.OK)
                                   {
                                       string selectedFile = openFileDialog.FileName;

                                       // The chosen file's rows are loaded without clearing and
                                       // without changing File. Save therefore writes the imported
                                       // content to the current File path, which is why the data
                                       // is marked dirty.
                                       this.FillDataGrid(
                                           selectedFile,
                                           fromTemplate: false,
                                           fromFile: true,
                                           clearData: false);
                                       IsDirty = true;
                                   }
                               },
                               () =>
                                   {
                                       return !this.IsBusy;
                                   });
            }
        }
              
        /// <summary>
        /// Fills the list on the calling thread and chooses which template to select. The
        /// preference order is the file name of SelectedTemplate, then File, then DefaultTemplate,
        /// then the last template stored in settings. FillDataGrid calls this first on every load.
        /// </summary>
        public void FillTemplates()
        {           
            string toselect = Path.GetFileName(SelectedTemplate);

            TemplatesList.Clear();

            //Template selected by the caller or last selected on this dlg
            if(string.IsNullOrWhiteSpace(toselect))
            {
                // Path.GetFileName returns null for a null path, so the chain only moves past File
                // when File is null. For example, File "C:\x\Users - Template.csv" yields "Users -
                // Template.csv".
                toselect = Path.GetFileName(File) ??
                           DefaultTemplate ??
                           Path.GetFileName(Settings.Default.CSVLastTemplate);
            }

            if(string.IsNullOrWhiteSpace(_listAndDataDir)) {return;}

            try
            {
                // The search includes subdirectories, so templates in nested folders are listed
                // too.
                IEnumerable<string> files =
                    Directory.EnumerateFiles(
                        this._listAndDataDir,
                        ViewCsvModel.TemplatePrefix,
                        SearchOption.AllDirectories);

                foreach(string file in files)
                {
                    string name = Path.GetFileName(file);

                    // Zero-length files are skipped, so an empty template can never be selected or
                    // loaded.
                    if(new FileInfo(file).Length == 0)
                    {
                        continue;                        
                    }
                    
                    this.TemplatesList.Add(
                        new TemplateItem
                        {
                            KeepData = false,
                            Path = file,
                            Name = name.Trim()
                        });
                }

                if(!string.IsNullOrWhiteSpace(toselect))
                {
                    // Names are matched ignoring case. If subfolders hold files with the same
                    // name, Find returns the first one listed. SelectedTemplate then holds the
                    // full path.
                    TemplateItem found =
                        TemplatesList.ToList()
                        .Find(f => string.Compare(
                                   f.Name,
                                   toselect,
                                   StringComparison.OrdinalIgnoreCase) == 0);
                    if(found != null)
                    {
                        SelectedTemplate = found.Path;
                    }
                }
                
                // If nothing matched and no template was already selected, the first listed
                // template becomes the selection.
                if(string.IsNullOrWhiteSpace(SelectedTemplate) &&
                   this._templatesList.Count > 0)
                {
                    SelectedTemplate = this._templatesList[0].Path;
                }
            }
            catch(Exception exe)
            {
                // Enumeration errors are only logged, and the list keeps whatever entries were
                // added before the failure.
                PM.GetLog().Trace(exe, "FillTemplates>>");
            }
        }

        /// <summary>
        /// Records the choice in settings, then reloads the grid from the selected path. The path
        /// must match a listed item, ignoring case; otherwise the method returns without loading
        /// and without marking dirty. FillTemplates always creates items with KeepData false, so
        /// listed templates load with their rows cleared.
        /// </summary>
        private void TemplateSelected()
        {
            SavePrefTemplate();
            if(!string.IsNullOrWhiteSpace(SelectedTemplate))
            {
                TemplateItem mini =
                    this._templatesList.ToList()
                    .Find(f => string.Compare(
                               f.Path,
                               SelectedTemplate,
                               StringComparison.OrdinalIgnoreCase) == 0);
                if(mini == null){return;}

                bool keepData = mini.KeepData;

                this.FillDataGrid(SelectedTemplate, true, false, !keepData);
            }

            IsDirty = true;
        }

        /// <summary>
        /// CanExecute only checks that a template path is set. TemplateSelected itself still
        /// requires the path to be in TemplatesList.
        /// </summary>
        public ICommand SelectTemplateCommand
        {
            get
            {
                return new RCommand(
                           TemplateSelected,
                           () =>
                               {
                                   return !string.IsNullOrWhiteSpace(SelectedTemplate);
                               });
            }
        }

        /// <summary>
        /// Creates the column's holder on first use, then adds the value if it is not already
        /// present, using the collection's default case-sensitive comparison. Unlike
        /// FillPossbileValues, it does not filter out blank values.
        /// </summary>
        public void UpdatePv(string property, string val)
        {
            if(!this._cachePossbileValues.ContainsKey(property))
            {
                this._cachePossbileValues[property] = 
                    new PossibleValuesHolder(property)
                    {
                        PossibleValues = new System.Collections.ObjectModel.ObservableCollection<string>()
                    };
            }

            if(!_cachePossbileValues[property].PossibleValues.Contains(val))
            {
                _cachePossbileValues[property].PossibleValues.Add(val);
            }
        }

        /// <summary>
        /// Rebuilds the cache from the current table: one holder per column, with distinct
        /// non-blank cell values in row order. The cast expects string cells, so a DBNull cell
        /// would throw, and FillDataGrid's catch reports it.
        /// </summary>
        private void FillPossbileValues()
        {
            this._cachePossbileValues.Clear();

            foreach(DataColumn column in this.GridDataTable.Columns)
            {
                this._cachePossbileValues[column.ColumnName] = 
                    new PossibleValuesHolder(column.ColumnName)
                    {
                        PossibleValues = new System.Collections.ObjectModel.ObservableCollection<string>()
                    };                
                
                foreach(DataRow row in this.GridDataTable.Rows)
                {
                    string val = (string)row[column.ColumnName];

                    if(!string.IsNullOrWhiteSpace(val) &&
                        !_cachePossbileValues[column.ColumnName].PossibleValues.Contains(val))
                    {
                        _cachePossbileValues[column.ColumnName].PossibleValues.Add(val);
                    }
                }
            }
        }

        /// <summary>
        /// Runs FillTemplates synchronously, then builds a new table on a pool thread and publishes
        /// it through Items. Errors are collected and shown by the continuation on the UI thread,
        /// and IsBusy stays true until then. clearData keeps only the columns of the loaded file.
        /// </summary>
        public void FillDataGrid(string fileToLoad, bool fromTemplate, bool fromFile, bool clearData)
        {
            bool error = false;
            string errorMessage = string.Empty;

            this.IsBusy = true;

            this.FillTemplates();

            Task.Factory.StartNew(
                () =>
                    {
                        // A fresh table is installed before any checks, so each early return below
                        // leaves an empty GridDataTable. Items is not reassigned in that case.
                        this.GridDataTable = new DataTable();

                        try
                        {
                            //Base file for new file
                            if(this.WorkingMode == ViewCsvWorkingMode.CreateNewFile && !fromFile)
                            {
                                // In new-file mode, any load that is not an explicit file import
                                // is redirected to the selected template, and its rows are
                                // cleared. Only its columns seed the new file.
                                fileToLoad = SelectedTemplate;
                                fromTemplate = true;
                                clearData = true;
                            }

                            //New File and nothing Selected if no file load
                            if(this.WorkingMode == ViewCsvWorkingMode.CreateNewFile &&
                               !fromTemplate && !fromFile)
                            {
                                return;
                            }

                            if(string.IsNullOrWhiteSpace(fileToLoad))
                            {
                                return;
                            }

                            // A missing or zero-length file is treated like no file: the table
                            // stays empty and no error is shown.
                            if(!System.IO.File.Exists(fileToLoad) ||
                               new FileInfo(fileToLoad).Length == 0)
                            {
                                return;
                            }

                            // The detected separator is stored in Delimiter so the file is saved
                            // with the same character it was read with.
                            char separator = CsvUtils.DetectSeparator(fileToLoad);
                            Delimiter = Convert.ToString(separator);

                            using(CsvReader reader =
                                      new CsvReader(
                                          new StreamReader(
                                              fileToLoad,
                                              System.Text.Encoding.GetEncoding(
                                                  ViewCsvModel.WIN_1252_CP),
                                              true),
                                          true,
                                          separator))
                            {
                                int fieldCount = reader.FieldCount;
                                string[] headers = reader.GetFieldHeaders();

                                // Each header gets a string column. Header positions at or beyond
                                // fieldCount keep the DataTable's automatic names. Duplicate
                                // header names make the ColumnName assignment throw, and the catch
                                // below reports that.
                                for(int i = 0; i < headers.Length; i++)
                                {
                                    this.GridDataTable.Columns.Add();
                                    this.GridDataTable.Columns[i].DataType = typeof(string);

                                    if(i < fieldCount)
                                    {
                                        this.GridDataTable.Columns[i].
                                             ColumnName = headers[i];
                                    }
                                }

                                // Rows are added while IsBusy is true, so the RowChanged handler
                                // refreshes the count without setting IsDirty.
                                while(reader.ReadNextRecord())
                                {
                                    DataRow dataRow = this.GridDataTable.NewRow();
                                    for(int i = 0; i < fieldCount; i++)
                                    {
                                        dataRow[i] = reader[i];
                                    }

                                    this.GridDataTable.Rows.Add(dataRow);
                                }
                            }

                            // Value lists are built before the optional clear, so a template
                            // loaded without rows still offers its sample values in the grid's
                            // lists.
                            this.FillPossbileValues();

                            if(clearData)
                            {
                                // When DefaultTemplate is exactly that file name, the rows are
                                // kept even though clearData was requested. The comparison uses
                                // DefaultTemplate, not the file actually loaded.
                                if(string.CompareOrdinal(
                                       DefaultTemplate,
                                       "Cloud Service Training Emails Links - Template.csv") != 0)
                                {
                                    this.GridDataTable.Clear();
                                }
                               
                            }

                            this.Items = this.GridDataTable.DefaultView;   
                        }
                        catch(Exception exe)
                        {
                            // On failure, the grid is bound to a new empty table, and the message
                            // is passed to the continuation for display.
                            this.GridDataTable = new DataTable();
                            this.Items = this.GridDataTable.DefaultView;

                            error = true;
                            errorMessage = exe.Message;
                            PM.GetLog().Trace(exe, "ViewCSVModel>>");
                        }
                    }).ContinueWith(
                        x =>
                            {
                                //UI Thread
                                if(error)
                                {
                                    // Shown here because the continuation runs on the UI thread,
                                    // where the dialog's window can be used.
                                    FlatMessageBoxViewModel.Show(
                                        Hwnd,
                                        MessageBoxType.Error,
                                        Resources.MessageBoxCaption,
                                        errorMessage);
                                }

                                IsBusy = false;
                            },
                        TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// The parent supplies the export directory through its settings. New-file mode generates a
        /// target path under that directory, or under C:\ when it is blank or missing, and marks
        /// the data dirty at once so Save is available. The grid ends up bound to an empty table.
        /// </summary>
        public ViewCsvModel(
            ConfigWindowViewModel parentVm,
            ViewCsvWorkingMode workingMode,
            string filePath,
            string defaultTemplate = null)
        {
            Delimiter = ",";
            _parentVm = parentVm;
            this.WorkingMode = workingMode;
            this.DefaultTemplate = defaultTemplate;

            // The parent view model and its CommunicationManager must already be set, because they
            // are dereferenced here without checks.
            PolicyManagerSettings pmsetting = this._parentVm.CommunicationManager.GetSettings();
            this._listAndDataDir = pmsetting.ContainerForExportFiles;

            if(this.WorkingMode == ViewCsvWorkingMode.CreateNewFile)
            {
                string csvDest = _listAndDataDir;
                if(string.IsNullOrWhiteSpace(csvDest) || !Directory.Exists(csvDest))
                {
                    csvDest = @"C:\";
                }

                // The generated name carries the current time to the second, for example
                // "CyverexDataFile-2024-01-31 14.05.09.csv". Dots replace colons because colons
                // are not allowed in Windows file names.
                string genName = string.Format("{1}\\CyverexDataFile-{0}.csv", System.DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"), csvDest);

                File = genName;
                // Replacing filePath makes the generated path flow into Caption and File below.
                filePath = File;
                IsDirty = true;
            }
            
            // Assigns the field directly, so no change notification is raised. TemplatesList is
            // still empty here, so TemplateSelected finds no matching item when a template is
            // given; its remaining effects are saving the preference and, when no template is
            // given, setting IsDirty.
            _selectedTemplate = defaultTemplate;
            //Load templates on memory and fill grid if it is selected
            TemplateSelected();
            
            // Installs an empty table and its view, so the Save commands' Columns checks have a
            // table to read.
            GridDataTable = new DataTable();
            Items = GridDataTable.DefaultView;

            if(!string.IsNullOrWhiteSpace(filePath))
            {
                Caption = filePath;
                File = filePath;
            }

            this._lastSelTemplate = Settings.Default.CSVLastTemplate;

            // The advanced section starts expanded when editing an existing file and collapsed in
            // new-file mode.
            this.ExpandAdvancedSection = this.WorkingMode != ViewCsvWorkingMode.CreateNewFile;
        }

        /// <summary>
        /// Builds a new list of the current column names on every read. It backs the remove picker,
        /// the duplicate-name check for adding, and the enabled state of the remove operations.
        /// </summary>
        public System.Collections.IEnumerable RemoveColumnsList
        {
            get
            {
                if(this._dataTable != null && this._dataTable.Columns.Count > 0)
                {
                    List<string> colList = new List<string>();

                    foreach(DataColumn col in this._dataTable.Columns)
                    {
                        colList.Add(col.ColumnName);
                    }

                    return colList;
                }
                
                return EmptyList;                
            }
        }

        /// <summary>
        /// The label of the active operation is shown in bold only while the add/remove section is
        /// open. RemoveColumnFontWeight follows the same rule for removal.
        /// </summary>
        public FontWeight AddColumnFontWeight
        {
            get
            {
                if((this._columOpMode == AddRemoveColumnModeEnum.AddColumn) && this._addRemoveColumnSectionShowed)
                {
                    return FontWeights.Bold;
                }

                return FontWeights.Normal;
            }
        }

        public FontWeight RemoveColumnFontWeight
        {
            get
            {
                if((this._columOpMode == AddRemoveColumnModeEnum.RemoveColumn) && this._addRemoveColumnSectionShowed)
                {
                    return FontWeights.Bold;
                }

                return FontWeights.Normal;
            }
        }

        public string AddColumnName 
        {
            get
            {
                return _addColumnName;
            }

            set
            {
                _addColumnName = value;
                Notify(() => AddColumnName);
                // Raising change for the command property makes the binding read it again and get
                // a new RCommand, so the button's enabled state is re-evaluated for the new name.
                Notify(() => ColumnOperationButtonCommand);
            }
        }

        public string RemoveColumnName 
        {
            get
            {
                return _removeColumnName;
            }

            set
            {
                _removeColumnName = value;
                Notify(() => RemoveColumnName);
                Notify(() => ColumnOperationButtonCommand);
            }
        }

        public string OperationButtonText
        {
            get
            {
                if(_columOpMode == AddRemoveColumnModeEnum.AddColumn)
                {
                    return "Add";
                }

                return "Remove";
            }
        }

        public bool AddRemoveColumnSectionShowed
        {
            get
            {
                return _addRemoveColumnSectionShowed;
            }

            set
            {
                // Notifies every property derived from the section state and the operation mode,
                // so the field visibility, the button text, the column list and the bold labels
                // all refresh together.
                _addRemoveColumnSectionShowed = value;
                Notify(() => AddRemoveColumnSectionShowed);
                Notify(() => AddColumnFieldVisible);
                Notify(() => RemoveColumnFieldVisible);
                Notify(() => OperationButtonText);
                Notify(() => RemoveColumnsList);
                Notify(() => RemoveColumnFontWeight);
                Notify(() => AddColumnFontWeight);
            }
        }

        private bool IsAddColumnCommandEnabled()
        {
            return !AddRemoveColumnSectionShowed;
        }

        public ICommand AddColumnCommand
        {
            get
            {
                return new RCommand(() =>
                                    {
                                        _columOpMode = 
                                            AddRemoveColumnModeEnum.AddColumn;
                                        AddRemoveColumnSectionShowed = true;
                                    }, IsAddColumnCommandEnabled);
            }
        }

        private bool IsRemoveColumnCommandEnabled()
        {
            // Removal can only start when the section is closed and the table has at least one
            // column.
            return !AddRemoveColumnSectionShowed &&
                   RemoveColumnsList.Cast<string>().Any();
        }

        public ICommand RemoveColumnCommand
        {
            get
            {
                return new RCommand(() =>
                                    {
                                        _columOpMode =
                                            AddRemoveColumnModeEnum.RemoveColumn;
                                        AddRemoveColumnSectionShowed = true;
                                    }, IsRemoveColumnCommandEnabled);
            }
        }

        private bool IsColumnOperationButtonEnabled()
        {
            // Adding requires a non-blank name that is not already a column, ignoring case. This
            // check uses the untrimmed name, so " Name" passes here even if "Name" exists; the
            // execute path trims it and then returns without adding.
            if(_columOpMode == AddRemoveColumnModeEnum.AddColumn)
            {
                return !string.IsNullOrWhiteSpace(AddColumnName) &&
                       !RemoveColumnsList.Cast<string>().Contains(
                           AddColumnName,
                           StringComparer.OrdinalIgnoreCase);
            }

            if(_columOpMode == AddRemoveColumnModeEnum.RemoveColumn)
            {
                return RemoveColumnsList.Cast<string>().Any() &&
                       !string.IsNullOrWhiteSpace(RemoveColumnName);
            }

            // Any other mode throws, so _columOpMode must be AddColumn or RemoveColumn whenever
            // this check is queried.
            throw new NotImplementedException();
        }

        public ICommand ColumnOperationButtonCommand
        {
            get
            {
                return new RCommand(
                            () =>
                                {
                                    // The section is closed before validation, so a rejected
                                    // operation still closes it. The typed names and IsDirty are
                                    // left unchanged in that case.
                                    AddRemoveColumnSectionShowed = false;

                                    if(_columOpMode == AddRemoveColumnModeEnum.AddColumn)
                                    {
                                        if(this._dataTable == null ||
                                           string.IsNullOrWhiteSpace(AddColumnName) ||
                                           RemoveColumnsList.
                                            Cast<string>().Contains(
                                                AddColumnName.Trim(),
                                                StringComparer.OrdinalIgnoreCase))
                                        {
                                            return;
                                        }

                                        // The name is trimmed for the duplicate check above and
                                        // when added.
                                        this._dataTable.Columns.Add(AddColumnName.Trim(), typeof(string));                                        
                                    }
                                    else if(_columOpMode == AddRemoveColumnModeEnum.RemoveColumn)
                                    {
                                        // The removal name must match an existing column name
                                        // exactly, because List.Contains compares
                                        // case-sensitively.
                                        if(this._dataTable == null ||
                                           string.IsNullOrWhiteSpace(RemoveColumnName) ||
                                           !RemoveColumnsList.
                                               Cast<string>().
                                               Contains(RemoveColumnName))
                                        {
                                            return;
                                        }

                                        // A removed column's cached value list stays in
                                        // CachePossbileValues. An added column gets its list
                                        // lazily through GetPossbileValues.
                                        this._dataTable.Columns.Remove(RemoveColumnName);
                                    }
                                    else
                                    {
                                        throw new NotImplementedException();
                                    }

                                    AddColumnName = string.Empty;
                                    RemoveColumnName = string.Empty;

                                    //Refresh UI
                                    this.Items = new DataTable().DefaultView;
                                    this.Items = this._dataTable.DefaultView;

                                    IsDirty = true;
                                },
                                IsColumnOperationButtonEnabled);
            }
        }

        public ICommand ColumnOperationCancelButtonCommand
        {
            get
            {
                return new RCommand(
                           () =>
                               {
                                   AddRemoveColumnSectionShowed = false;

                                   AddColumnName = string.Empty;
                                   RemoveColumnName = string.Empty;
                               },
                           () => { return true; });
            }
        }

        /// <summary>
        /// Removes all rows but keeps the columns. TableCleared only refreshes the count, so the
        /// command sets IsDirty itself. It is enabled only while rows exist.
        /// </summary>
        public ICommand ClearAllDataCommand
        {
            get
            {
                return new RCommand(
                           () =>
                               {
                                   if(this.GridDataTable == null)
                                   {
                                       return;
                                   }

                                   this.GridDataTable.Clear();
                                   IsDirty = true;
                               },
                           () =>
                               {
                                   return this.GridDataTable != null &&
                                          this.GridDataTable.Rows.Count > 0;
                               });
            }
        }

        public bool AddColumnFieldVisible
        {
            get { return _columOpMode == AddRemoveColumnModeEnum.AddColumn; }
        }

        public bool RemoveColumnFieldVisible
        {
            get { return _columOpMode == AddRemoveColumnModeEnum.RemoveColumn; }
        }

        /// <summary>
        /// Only a path that exists on disk is stored as the last template. The settings object is
        /// updated in memory and is not saved here.
        /// </summary>
        private void SavePrefTemplate()
        {
            if(!string.IsNullOrWhiteSpace(SelectedTemplate))
            {
                if(System.IO.File.Exists(SelectedTemplate))
                {
                    Settings.Default.CSVLastTemplate = SelectedTemplate;
                }
            }
        }

        public bool IsDirty
        {
            get
            {
                return this._isDirty;
            }

            set
            {
                this._isDirty = value;
                Notify(() => IsDirty);
                // Notifying SaveCommand makes its binding fetch a new command, so the Save
                // button's enabled state follows IsDirty.
                Notify(() => SaveCommand);
            }
        }

        /// <summary>
        /// Writes the whole table to file on a pool thread and finishes on the UI thread. On
        /// success it clears IsDirty, sets WasSave and, on request, closes the window. On error it
        /// shows the message and leaves File and IsDirty as they were. updateFile is used by SaveAs
        /// to retarget File and Caption.
        /// </summary>
        private void SaveGridData(
            string file,
            bool updateFile,
            bool close = false)
        {
            bool error = false;
            string errorMessage = string.Empty;
            this.IsBusy = true;
            
            Task.Factory.StartNew(
                  () =>
                      {
                          try
                          {
                              string realSep =
                                  this.Delimiter;

                              // The separator falls back from Delimiter to the CSVExportDelimiter
                              // app setting and finally to ",".
                              if(string.IsNullOrEmpty(realSep))
                              {
                                  realSep =
                                      System.Configuration.ConfigurationManager.AppSettings["CSVExportDelimiter"];
                              }

                              string usedSep = ",";
                              if(!string.IsNullOrEmpty(realSep))
                              {
                                  usedSep = realSep;
                              }

                              List<string> lines = new List<string>();

                              List<string> headers = new List<string>();
                              // Convert.ToChar needs a one-character string, so a longer separator
                              // throws here, and the message is shown by the continuation.
                              char mainSeparator = Convert.ToChar(usedSep);

                              foreach(DataColumn column in this.GridDataTable.Columns)
                              {
                                  // Header names are escaped against the separator the same way as
                                  // cell values, so names that contain it survive a reload.
                                  headers.Add(
                                      CsvUtils.EscapeAndAppendString(
                                          column.ColumnName, mainSeparator));
                              }
                              lines.Add(string.Join(usedSep, headers));

                              foreach(DataRow row in this.GridDataTable.Rows)
                              {
                                  ////Entire row to check if something in it
                                  string checkrow = string.Empty;

                                  string line = string.Empty;

                                  bool first = true;

                                  foreach(DataColumn column in this.GridDataTable.Columns)
                                  {
                                      // Cells that are null, DBNull or whitespace become empty
                                      // strings, and every value is trimmed before it is escaped
                                      // and appended.
                                      string val = row[column] as string;

                                      if(string.IsNullOrWhiteSpace(val))
                                      {
                                          val = string.Empty;
                                      }

                                      val = val.Trim();
                                      checkrow += val;

                                      if(!first)
                                      {
                                          line += usedSep;
                                      }

                                      first = false;                                                                            

                                      line += CsvUtils.EscapeAndAppendString(val,
                                                                       mainSeparator);
                                  }

                                  // A row is written only if some trimmed cell is non-empty. For
                                  // example, a row of "  " and "" gives an empty checkrow and is
                                  // dropped, so blank grid rows never reach the file.
                                  if(!string.IsNullOrWhiteSpace(checkrow))
                                  {
                                      lines.Add(line);
                                  }
                              }

                              // Overwrites the target completely, and the header line is always
                              // written even when there are no data rows.
                              System.IO.File.WriteAllLines(file, lines, System.Text.Encoding.UTF8);
                          }
                          catch(Exception exe)
                          {
                              error = true;
                              errorMessage = exe.Message;

                              PM.GetLog().Trace(exe, "SaveGridData>>");
                          }
                      }).ContinueWith(
                      x =>
                          {
                              //UI Thread
                              IsBusy = false;

                              if(error)
                              {

                                  FlatMessageBoxViewModel.Show(
                                      this.Hwnd,
                                      MessageBoxType.Error,
                                      Resources.MessageBoxCaption,
                                      errorMessage);
                              }
                              else
                              {
                                  if(updateFile)
                                  {
                                      // Only SaveAs passes updateFile, so plain Save keeps writing
                                      // to the same path.
                                      File = file;
                                      Caption = File;
                                  }

                                  IsDirty = false;
                                  this._wasSave = true;
                                  Notify(() => CancelName);
                                  if(close)
                                  {
                                      // Close runs only after a successful write, so a failed
                                      // SaveAndClose leaves the dialog open with the data intact.
                                      this.Hwnd.Close();
                                  }
                              }

                              IsBusy = false;
                          },
                      TaskScheduler.FromCurrentSynchronizationContext());
        }

        private bool SaveAsCommandEnabled()
        {
            // Unlike Save, SaveAs does not require unsaved changes; it only needs a table with at
            // least one column.
            return !IsBusy &&
                   this.GridDataTable.Columns.Count > 0;
        }

        public ICommand SaveAsCommand
        {
            get
            {
                return new RCommand(
                    () =>
                        {
                            // InitialDirectory falls back to the C:\ root when no export directory
                            // is configured. Only the file name part of File is pre-filled, and
                            // overwriting an existing file asks for confirmation.
                            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog()
                                                 {
                                                     //C: Default
                                                     InitialDirectory =
                                                         string.IsNullOrWhiteSpace(
                                                             this._listAndDataDir)
                                                             ? @"C:\"
                                                             : this._listAndDataDir,
                                                     DefaultExt = ".csv",
                                                     Filter = "CSV Files (*.csv)|*.csv",
                                                     FileName = string.IsNullOrWhiteSpace(File) ? string.Empty : Path.GetFileName(File),
                                                     CheckFileExists = false,
                                                     OverwritePrompt = true,
                                                     CreatePrompt = false
                                                 };

                            //open dialog
                            bool? result = dlg.ShowDialog();

                            //save if chosen
                            if(result == true)
                            {
                                // updateFile is true, so after a successful write File and Caption
                                // point to the chosen path.
                                SaveGridData(dlg.FileName, true, false);
                            }
                        },
                    SaveAsCommandEnabled);
            }
        }

        private bool SaveCommandEnabled()
        {
            // Save needs unsaved changes, no running work, and at least one column. In new-file
            // mode IsDirty is set from the start, so the generated path can be saved at once.
            return this.IsDirty &&
                   !IsBusy &&
                   this.GridDataTable.Columns.Count > 0;
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(() =>
                                    {
                                        // Writes to File: the generated path in new-file mode, the
                                        // opened path otherwise, or the last SaveAs target.
                                        SaveGridData(File, false, false);
                                    },
                                    SaveCommandEnabled);
            }
        }

        private bool SaveAndCloseCommandEnabled()
        {
            // Uses the same conditions as SaveCommandEnabled.
            return this.IsDirty &&
                   !IsBusy &&
                   this.GridDataTable.Columns.Count > 0;
        }

        public ICommand SaveAndCloseCommand
        {
            get
            {
                return new RCommand(() =>
                                    {
                                        // close is true, so the window is closed after a
                                        // successful write.
                                        SaveGridData(File, false, true);
                                    },
                                    SaveAndCloseCommandEnabled);
            }
        }

        public ICommand CloseCancelCommand
        {
            get
            {
                return new RCommand(
                            () =>
                                {
                                    // Closes without saving or prompting, even when IsDirty is
                                    // set. It is disabled only while work is running.
                                    this.Hwnd.Close();
                                },
                            () =>
                                {
                                    return !IsBusy;
                                });
            }
        }

        /// <summary>
        /// Tells the dialog's owner whether at least one save succeeded during this session.
        /// </summary>
        public bool WasSave
        {
            get
            {
                return this._wasSave;
            }
        }

        public string CancelName
        {
            get
            {
                // Shows the Close caption once something has been saved and the Cancel caption
                // before that. SaveGridData raises the change after a successful save.
                return this._wasSave ?
                     Resources.CSV_EditDialog_Close :
                     Resources.CSV_EditDialog_Cancel;
            }
        }
    }
}

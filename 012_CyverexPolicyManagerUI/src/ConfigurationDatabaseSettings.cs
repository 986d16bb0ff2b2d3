/*
 * Presents the configuration database settings page: it shows the database size, runs a vacuum,
 * and exports or imports the key through the parent's CommunicationManager. The size is read in
 * the constructor through FillItems and again after each vacuum. It is kept in _dbSize and
 * formatted on demand by DbSize. Long operations run on a background task that sets
 * ParentVM.IsBusy. A continuation on the UI synchronization context clears the flag and reports
 * the outcome.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cyverex.CommonUI;
using System.Linq.Expressions;
using System.IO;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManager.Common;
using Cyverex.CommonUI.Dialogs;
using Microsoft.Win32;

namespace Cyverex.PolicyManagerUI
{
    public class ConfigurationDatabaseSettings : LeftTreeItem
    {
        string LabelName
        {
            get;
            set;
        }

        /// <summary>
        /// Raw size in bytes from GetCurrentDbSize. It stays zero until FillItems runs with a
        /// parent.
        /// </summary>
        private long _dbSize = 0;

        public void FillItems()
        {
            if (ParentVM != null)
            {
                // This call runs synchronously in the constructor with no catch, so a failure
                // propagates out of the constructor.
                _dbSize = ParentVM.CommunicationManager.GetCurrentDbSize();
            }
        }

        public override string GetLocationPath()
        {
            var sbPath = new StringBuilder();
            sbPath.Append("Home > Configuration > Settings");
            sbPath.Append(" > ");
            sbPath.Append(ItemName);
            return sbPath.ToString();
        }

        public ConfigurationDatabaseSettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = Properties.Resources.ItemName_ConfigurationDatabase;
            FillItems();
        }

        public string Title { get { return Properties.Resources.ItemName_ConfigurationDatabase; } }

        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360015557952";
        }

        /// <summary>
        /// Formats _dbSize in 1024-based units with one decimal place, inside the CurrentDBSize
        /// resource text. For example, 1536 bytes gives a base-1024 log of about 1.06, so order is
        /// 1, and 1536/1024 = 1.5 gives "1.5 KB".
        /// </summary>
        public string DbSize
        {
            get
            {
                // If the formatting throws, the empty catch leaves this bare "0" with no unit.
                var result = "0";
                var len = _dbSize;
                try
                {
                    string[] sizes = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };
                    if (len == 0L) result = "0" + sizes[0];
                    else
                    {
                        var bytes = Math.Abs(len);
                        // The floored base-1024 log selects the unit. The largest long value gives
                        // order 6, the last entry. Rounding can give "1024 KB" for 1048575 bytes,
                        // because 1023.999 rounds up.
                        int order = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
                        var num = Math.Round(bytes / Math.Pow(1024, order), 1);
                        // Math.Sign restores the sign of a negative size. ToString uses the
                        // current culture's decimal separator.
                        result = (Math.Sign(len) * num).ToString() + sizes[order];
                    }
                }
                catch
                {
                }
                return String.Format(Properties.Resources.CurrentDBSize, result);
            }
        }

        /// <summary>
        /// Disabled while this item or the parent is busy. The size is read again in the same task
        /// after the vacuum, so DbSize shows the new value.
        /// </summary>
        public System.Windows.Input.ICommand VacuumCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    Task.Factory.StartNew(() =>
                    {
                        ParentVM.IsBusy = true;
                        ParentVM.CommunicationManager.Vacuum();
                        _dbSize = ParentVM.CommunicationManager.GetCurrentDbSize();
                    })
                        .ContinueWith(x =>
                    {
                        ParentVM.IsBusy = false;
                        // Runs even if the task faulted. A failed vacuum leaves _dbSize unchanged
                        // and shows no message.
                        Notify((Expression<Func<object>>)(() => DbSize));
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }), (Func<bool>)(() => !IsBusy && !ParentVM.IsBusy));
            }
        }

        /// <summary>
        /// After the dialog confirms, the password is passed through DiffieHellman.EcDiffieHellman
        /// on the UI thread. The text returned by ExportKey is then written to the chosen path as
        /// UTF-8, replacing any existing file.
        /// </summary>
        public System.Windows.Input.ICommand ExportKeyCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    // Show dialog
                    var dlg = new ExportKey();
                    var vm = new ExportKeyViewModel(dlg) { ModeExport = true };
                    dlg.DataContext = vm;
                    dlg.Owner = ParentVM.Hwnd;
                    bool? dialogResult = dlg.ShowDialog();
                    if (dialogResult == true)
                    {
                        var filename = vm.PathKey;
                        var pwd = DiffieHellman.EcDiffieHellman(vm.Password);
                        // Both lambdas capture this variable: the task writes it and the
                        // continuation reads it after the task completes.
                        var error = string.Empty;
                        Task.Factory.StartNew(() =>
                        {
                            ParentVM.IsBusy = true;
                            try
                            {
                                var res = ParentVM.CommunicationManager.ExportKey(pwd);
                                // An empty reply writes no file and is reported as an error.
                                if (!string.IsNullOrWhiteSpace(res))
                                {
                                    File.WriteAllText(filename, res, Encoding.UTF8);
                                }
                                else
                                {
                                    error = "The exported key is empty.";
                                }
                            }
                            catch (Exception ex)
                            {
                                // Export and file write errors are collected here and shown by
                                // the continuation on the UI thread.
                                error = ex.Message;
                            }
                        })
                            .ContinueWith(x =>
                            {
                                ParentVM.IsBusy = false;
                                if (string.IsNullOrWhiteSpace(error))
                                {
                                    // The parent window becomes the owner when a parent exists;
                                    // otherwise the box has no owner.
                                    FlatMessageBoxViewModel.Show((ParentVM != null) ? ParentVM.Hwnd : null, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
                                }
                                else
                                {
                                    FlatMessageBoxViewModel.Show((ParentVM != null) ? ParentVM.Hwnd : null, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, error);
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }), () => true);
            }
        }
        /// <summary>
        /// Picks a key file, then opens the same dialog in import mode. On confirmation it reads
        /// the file as UTF-8 and passes the text and the transformed password to ImportKey.
        /// </summary>
        public System.Windows.Input.ICommand ImportKeyCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    // Browse for key file
                    OpenFileDialog dlgOpenOverAll = new OpenFileDialog()
                    {
                        DefaultExt = ".key",
                        Filter = Properties.Resources.KeyFormat,
                        CheckFileExists = true,
                        CheckPathExists = true
                    };
                    bool? retOpen = dlgOpenOverAll.ShowDialog();
                    if (retOpen == true)
                    {
                        // Show dialog
                        var dlg = new ExportKey();
                        // The path is prefilled from the browse dialog. The task reads vm.PathKey
                        // afterwards, so any edit made in the dialog is what gets read.
                        var vm = new ExportKeyViewModel(dlg) { ModeExport = false, PathKey = dlgOpenOverAll.FileName };
                        dlg.DataContext = vm;
                        dlg.Owner = ParentVM.Hwnd;
                        bool? dialogResult = dlg.ShowDialog();
                        if (dialogResult == true)
                        {
                            {
                                var pwd = DiffieHellman.EcDiffieHellman(vm.Password);
                                var error = string.Empty;
                                Task.Factory.StartNew(() =>
                                {
                                    ParentVM.IsBusy = true;
                                    var content = string.Empty;
                                    try
                                    {
                                        content = File.ReadAllText(vm.PathKey, Encoding.UTF8);
                                        ParentVM.CommunicationManager.ImportKey(content, pwd);
                                    }
                                    catch (Exception ex)
                                    {
                                        // File read and import errors share this path and are
                                        // shown by the continuation.
                                        error = ex.Message;
                                    }
                                })
                                    .ContinueWith(x =>
                                    {
                                        ParentVM.IsBusy = false;
                                        if (string.IsNullOrWhiteSpace(error))
                                        {
                                            FlatMessageBoxViewModel.Show((ParentVM != null) ? ParentVM.Hwnd : null, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
                                        }
                                        else
                                        {
                                            FlatMessageBoxViewModel.Show((ParentVM != null) ? ParentVM.Hwnd : null, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, error);
                                        }
                                    }, TaskScheduler.FromCurrentSynchronizationContext());
                            }
                        }
                    }
                }), () => true);
            }
        }

        public override string GetIconName()
        {
            return "DatabaseGear16hp";
        }
        public override string GetBigIconName()
        {
            return "DatabaseGear64hp";
        }
    }
}

/*
 * Shows the size of the configuration database and runs maintenance, key export and key import
 * through the parent view model's communication manager. FillItems caches the size in _dbSize when
 * the item is built, VacuumCommand refreshes it, and DbSize formats it for display. Each command
 * does its server and file work on a background task while ParentVM.IsBusy is set. A continuation
 * on the captured UI synchronization context then clears the busy flag and refreshes the binding
 * or shows the result. Passwords go through DiffieHellman.EcDiffieHellman before they reach the
 * communication manager.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.ViewModel.CannedModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


namespace Cyverex.PolicyManagerUI.TreeItems
{
    /// <summary>
    /// Configuration Database Settings
    /// </summary>
    public class ConfigurationDatabaseSettings : LeftTreeItem
    {
        private string LabelName { get; set; }
        /// <summary>
        /// Raw size as returned by GetCurrentDbSize. It is written by FillItems and by the vacuum
        /// task, and read by DbSize.
        /// </summary>
        private long _dbSize;

        /// <summary>
        /// Fills the items.
        /// </summary>
        public void FillItems()
        {
            if (ParentVM != null)
                _dbSize = ParentVM.CommunicationManager.GetCurrentDbSize();
        }

        public override string GetLocationPath()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Home > Configuration > Settings");
            sb.Append(" > ");
            sb.Append(ItemName);
            return sb.ToString();
        }

        /// <summary>
        /// ParentVM must be set before FillItems runs, because FillItems reads it to fetch the
        /// initial size.
        /// </summary>
        public ConfigurationDatabaseSettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = Resources.ItemName_ConfigurationDatabase;
            FillItems();
        }

        public string Title { get => Resources.ItemName_ConfigurationDatabase; }
        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360015557952";
        }


        public string DbSize
        {
            // The unit is the floor of log base 1024 of the absolute size, and the value is
            // rounded to one decimal. For example, 1536 gives i = 1 and p = 1.5, so the result is
            // "1.5 KB". 1048575 gives i = 1, and the quotient 1023.999 rounds to 1024.0, so it
            // reads "1024 KB". The sign is applied again after scaling.
            get
            {
                string result = "0";
                Int64 size = _dbSize;

                try
                {
                    // A long is at most about 8 EB, so i stays between 0 and 6 and always indexes
                    // this array.
                    string[] sizes = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };
                    // Log of zero is negative infinity, so zero is handled separately.
                    if (size == 0)
                    {
                        result = "0" + sizes[0];
                    }
                    else
                    {
                        long absSize = Math.Abs(size);
                        int i = Convert.ToInt32(Math.Floor(Math.Log(absSize, 1024)));
                        double p = Math.Round((absSize / Math.Pow(1024, i)), 1);
                        result = (Math.Sign(size) * p) + sizes[i];
                    }
                }
                catch
                {

                }
                return string.Format(Resources.CurrentDBSize, result);
            }
        }


        /// <summary>
        /// Each read builds a new RCommand. The command can run only while neither this item nor
        /// the parent window is busy, so a second vacuum cannot start while one is running.
        /// </summary>
        public ICommand VacuumCommand
        {
            get
            {
                return new RCommand(
                  () =>
                  {
                      Task.Factory.StartNew(() =>
                      {
                          ParentVM.IsBusy = true;
                          ParentVM.CommunicationManager.Vacuum();
                          // The size is read again after the vacuum so the displayed value
                          // reflects the compacted database.
                          _dbSize = ParentVM.CommunicationManager.GetCurrentDbSize();
                      }).ContinueWith(x =>
                      {
                          ParentVM.IsBusy = false;
                          // ContinueWith runs whether or not the task faulted, so the busy flag is
                          // always cleared. The DbSize binding is then re-read with the new
                          // _dbSize.
                          Notify("DbSize");
                      }, TaskScheduler.FromCurrentSynchronizationContext());
                  },
                  () => !IsBusy && !ParentVM.IsBusy
                );

            }
        }

        /// <summary>
        /// Opens the ExportKey dialog in export mode. On OK, it asks the server for the key
        /// protected by the transformed password and writes it to the chosen path as UTF-8.
        /// </summary>
        public ICommand ExportKeyCommand
        {

            get
            {
                return new RCommand(
                    () =>
                    {
                        var w = new ExportKey();
                        var vm = new ExportKeyViewModel(w)
                        {
                            ModeExport = true
                        };
                        w.DataContext = vm;

                        w.Owner = ParentVM.Hwnd;

                        if (w.ShowDialog().GetValueOrDefault())
                        {

                            // The path and transformed password are captured on the UI thread
                            // before the task starts. The task and its continuation share error
                            // through the closure.
                            var filename = vm.PathKey;
                            var pwd = DiffieHellman.EcDiffieHellman(vm.Password);
                            var error = string.Empty;

                            Task.Factory.StartNew(() =>
                            {
                                ParentVM.IsBusy = true;
                                var result = ParentVM.CommunicationManager.ExportKey(pwd);

                                try
                                {
                                    // No file is written when the server returns an empty key, as
                                    // ExportKey does when the export fails; that is reported as an
                                    // error.
                                    if (!string.IsNullOrWhiteSpace(result))
                                    {
                                        File.WriteAllText(filename, result, System.Text.Encoding.UTF8);

                                    }
                                    else
                                    {
                                        error = "The exported key is empty.";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Only write failures are caught. ExportKey shows its own
                                    // failures and returns an empty key.
                                    error = ex.Message;
                                }
                            }).ContinueWith(x =>
                            {
                                ParentVM.IsBusy = false;
                                // An empty error means success. Otherwise the message set by the
                                // task is shown as an error.
                                if (string.IsNullOrWhiteSpace(error))
                                    FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption,
                                      Resources.OperationCompleteSuccessfully);
                                else
                                    FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption,
                                     error);
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        }
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Asks for an existing key file first, then reuses the ExportKey dialog in import mode
        /// with PathKey preset so the password can be entered.
        /// </summary>
        public ICommand ImportKeyCommand
        {

            get
            {
                return new RCommand(
                    () =>
                    {

                        var openFileDialog = new OpenFileDialog
                        {
                            DefaultExt = ".key",
                            Filter = Resources.KeyFormat,
                            CheckFileExists = true,
                            CheckPathExists = true
                        };
                        if (openFileDialog.ShowDialog().GetValueOrDefault())
                        {
                            var w = new ExportKey();
                            var vm = new ExportKeyViewModel(w)
                            {
                                ModeExport = false,
                                PathKey = openFileDialog.FileName
                            };
                            w.DataContext = vm;
                            w.Owner = ParentVM.Hwnd;

                            if (w.ShowDialog().GetValueOrDefault())
                            {
                                var pwd = DiffieHellman.EcDiffieHellman(vm.Password);
                                var error = string.Empty;

                                Task.Factory.StartNew(() =>
                                {
                                    ParentVM.IsBusy = true;
                                    var key = string.Empty;
                                    try
                                    {
                                        // vm.PathKey is read after the dialog closes, so the path
                                        // used is the one left in the dialog, not necessarily the
                                        // file picked. Failures in the read or the import are both
                                        // caught and reported.
                                        key = File.ReadAllText(vm.PathKey, System.Text.Encoding.UTF8);
                                        ParentVM.CommunicationManager.ImportKey(key, pwd);
                                    }
                                    catch (Exception ex)
                                    {
                                        error = ex.Message;
                                    }

                                }).ContinueWith(x =>
                                {
                                    ParentVM.IsBusy = false;
                                    if (string.IsNullOrWhiteSpace(error))
                                        FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption,
                                              Resources.OperationCompleteSuccessfully);
                                    else
                                        FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption,
                                          error);
                                }, TaskScheduler.FromCurrentSynchronizationContext());
                            }
                        }
                    },
                    () => true);
            }
        }

       
        /// <summary>
        /// Small and large icon names for this tree item.
        /// </summary>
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

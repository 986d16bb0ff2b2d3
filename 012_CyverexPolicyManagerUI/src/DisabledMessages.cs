/*
 * View model for the advanced settings node of the configuration tree, backed by server calls
 * through ParentVM.CommunicationManager. It exposes toggles for JSON change-history auditing,
 * clearing logs on start, debug logging and design-mode editing; most values are cached in fields
 * or in RootNode and fetched from the server only when not yet known. It also lists the messages
 * stored in DoNotShowStatus.Dictionary, lets the user re-enable selected ones, and offers key
 * export and import, database vacuum and opening the debug log folder. FillItems rebuilds the
 * message list and the log and size state; the constructor calls it once. Long operations run on a
 * background task with ParentVM.IsBusy set, and report back through a continuation on the UI
 * context.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI
{
    class DisabledMessages : LeftTreeItem
    {
        /// <summary>
        /// Static, so it is shared by every instance; CanOpenFolder fills it only while it is
        /// blank, so once a non-blank path is stored it is not fetched again.
        /// </summary>
        private static string _debugLogPath = string.Empty;

        /// <summary>
        /// Null means the audit setting has not been loaded from the server's web settings yet.
        /// </summary>
        public bool? _addJsonRequest;

        public bool AddJsonRequest
        {
            // Loads the setting at most once, and only when ParentVM is set. If loading throws,
            // the cache stays null and false is returned, so the next read tries again.
            get
            {
                if (!_addJsonRequest.HasValue && ParentVM != null)
                {
                    try
                    {
                        var settings = ParentVM.CommunicationManager.GetWebSettings();
                        _addJsonRequest = settings.StoreChangeHistoryJsonAudit;
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "AddJsonRequest");
                        _addJsonRequest = null;
                        return false;
                    }
                }
                return _addJsonRequest.Value;
            }
            // Writes through only when a value is already cached and differs from the new one. The
            // cache is updated before the save, so a failed save is only traced and the cache
            // keeps the new value. The change notification is raised on every call.
            set
            {
                if (_addJsonRequest.HasValue)
                {
                    if (_addJsonRequest != value)
                    {
                        _addJsonRequest = value;
                        try
                        {
                            var comm = ParentVM.CommunicationManager;
                            var settings = comm.GetWebSettings();
                            settings.StoreChangeHistoryJsonAudit = _addJsonRequest.Value;
                            comm.SaveWebSettings(settings);
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, "AddJsonRequest");
                        }
                    }
                }
                Notify(() => AddJsonRequest);
            }
        }

        /// <summary>
        /// Kept in the application's user settings, not on the server. A failed save is ignored,
        /// and the in-memory value stays changed; the value is passed to the server whenever
        /// LogEnabled is set.
        /// </summary>
        public bool ClearLogOnStart
        {
            get
            {
                return Settings.Default.ClearLogs;
            }
            set
            {
                Settings.Default.ClearLogs = value;
                try
                {
                    Settings.Default.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// Button caption that follows LogEnabled; the LogEnabled setter raises its change
        /// notification.
        /// </summary>
        public string EnableDisableButtonTextx
        {
            get
            {
                if (!LogEnabled)
                    return Resources.EnableLogging;
                return Resources.DisableLogging;
            }
        }

        /// <summary>
        /// Caption that follows DesignModeEnabled; it refreshes through the Notify("") in that
        /// property's setter.
        /// </summary>
        public string DesignModeEnabledText
        {
            get
            {
                if (!DesignModeEnabled)
                    return "Enable Editing in Design Mode";
                return "Disable Editing in Design Mode";
            }
        }

        /// <summary>
        /// Opens the default mail client through the shell with a mailto link. Failures are
        /// ignored, and the command can always run.
        /// </summary>
        public ICommand MailToSupportCommand
        {
            get
            {
                return new RCommand(
                () =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start("mailto:support@vendor.example");
                    }
                    catch { }
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Removing a key from DoNotShowStatus.Dictionary makes that message show again, and
        /// FillItems then rebuilds the grid rows. The command can run only while at least one row
        /// is selected.
        /// </summary>
        public ICommand EnableMessages
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // GetSelected returns a separate list, so removing entries from the
                        // dictionary inside this loop does not change the collection being
                        // enumerated.
                        foreach(var selected in GetSelected())
                        {
                            DoNotShowStatus.Dictionary.Remove(selected);
                            FillItems();
                        }
                    },
                    () =>
                    {
                        return GetSelected().Any();
                    });
            }
        }

        /// <summary>
        /// Finds the grid by name in the main window and reads the Key of each selected row. Rows
        /// are the pairs built by FillItems, so the key is the raw message text rather than the
        /// display text. Returns an empty list when the grid is not found or nothing is selected.
        /// </summary>
        private List<string> GetSelected()
        {
            var selected = new List<string>();
            var grid = WpfUtils.FindChild<DataGrid>(Application.Current.MainWindow, "DisabledMessagesGrid");
            if (grid != null && grid.SelectedItems != null && grid.SelectedItems.Count > 0)
            {
                foreach (var item in grid.SelectedItems)
                {
                     selected.Add(((KeyValuePair<string, string>)item).Key);
                }
            }
            return selected;
        }

        private bool _logEnabled;
        public bool LogEnabled
        {
            set
            {
                _logEnabled = value;
                // The server call runs before the notifications, and it passes the current
                // ClearLogOnStart value along with the new state.
                ParentVM.CommunicationManager.EnableDisableDebugLog(_logEnabled, ClearLogOnStart, "Default");

                Notify(() => LogEnabled);
                // OpenFolderLocation creates a new command on each get, so this notification makes
                // bindings fetch it again and re-evaluate CanOpenFolder.
                Notify(() => OpenFolderLocation);
                Notify(() => EnableDisableButtonTextx);

                if (ParentVM != null)
                {
                    ParentVM.UpdateDebugLogEnabledInformation();

                    // Inform the main menu that something was changed
                    ParentVM.Notify("");
                }
            }
            get
            {
                return _logEnabled;
            }
        }

        /// <summary>
        /// The cached state lives in RootNode.DesignModeActivated, which the root node shares. The
        /// setter stores the requested value, asks the server to switch, then reads the real state
        /// back so the cache matches the server. If either call throws, the cache keeps the
        /// requested value. Notify("") refreshes every binding, DesignModeEnabledText included.
        /// </summary>
        public bool DesignModeEnabled
        {
            set
            {
                RootNode.DesignModeActivated = value;

                if (RootNode.DesignModeActivated.HasValue)
                {
                    try
                    {
                        ParentVM.CommunicationManager.EnableDisableDesignMode(RootNode.DesignModeActivated.Value);
                        RootNode.DesignModeActivated = ParentVM.CommunicationManager.IsDesignModeEnabled();
                    }
                    catch { }
                }
                Notify("");
            }
            // Queries the server only while the cache is null. On failure it returns false and
            // leaves the cache null, so the next read retries.
            get
            {
                var result = false;
                if (!RootNode.DesignModeActivated.HasValue)
                {
                    try
                    {
                        RootNode.DesignModeActivated = ParentVM.CommunicationManager.IsDesignModeEnabled();
                        result = RootNode.DesignModeActivated.Value;
                    }
                    catch { }
                }
                else
                    result = RootNode.DesignModeActivated.Value;

                return result;
            }
        }

        /// <summary>
        /// ParentVM is assigned before FillItems so the server-backed state can load, and Messages
        /// is created first because FillItems clears it.
        /// </summary>
        public DisabledMessages(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;

            ItemName = Resources.Advanced;
            Messages = new MTObservableCollection<KeyValuePair<string, string>>();
            FillItems();
        }

        /// <summary>
        /// Database size in bytes. FillItems sets it, and VacuumCommand sets it again after a
        /// vacuum.
        /// </summary>
        long _dbSize;

        /// <summary>
        /// Scales the size by powers of 1024. For example, 5,000,000 bytes gives log base 1024 ≈
        /// 2.22, so place is 2; 5,000,000 / 1,048,576 ≈ 4.768, which rounds to 4.8 and becomes "4.8
        /// MB". Any exception yields "0" with no suffix. The text is then placed into the
        /// Resources.CurrentDBSize format.
        /// </summary>
        public string DbSize
        {
            get
            {
                var result = "0";
                var size = _dbSize;
                try
                {
                    string[] suffixes = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };
                    // Zero is handled on its own because the logarithm of 0 is negative infinity
                    // and cannot give a suffix index.
                    if (size == 0)
                    {
                        result = "0" + suffixes[0];
                    }
                    else
                    {
                        long bytes = Math.Abs(size);
                        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
                        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
                        // The sign is put back after scaling the absolute value; ToString uses the
                        // current culture's decimal separator.
                        result = (Math.Sign(size) * num).ToString() + suffixes[place];
                    }
                }
                catch
                {
                    result = "0";
                }

                return string.Format(Resources.CurrentDBSize, result);
            }
        }

        /// <summary>
        /// Shows the key dialog in export mode. On OK, the entered password is passed through
        /// DiffieHellman.EcDiffieHellman before it is sent. The export and the file write run on a
        /// background task, and the outcome is reported on the UI thread.
        /// </summary>
        public ICommand ExportKeyCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var view = new ExportKey();
                        var vm = new ExportKeyViewModel(view)
                        {
                            ModeExport = true
                        };
                        view.DataContext = vm;
                        view.Owner = ParentVM.Hwnd;
                        var res = view.ShowDialog();
                        if (res == true)
                        {
                            var filename = vm.PathKey;
                            var pwd = DiffieHellman.EcDiffieHellman(vm.Password);
                            var error = string.Empty;
                            // The task writes error and the continuation reads it; the
                            // continuation starts only after the task ends, so it sees the final
                            // value.
                            Task.Factory.StartNew(() => 
                            {
                                ParentVM.IsBusy = true;
                                try
                                {
                                    var key = ParentVM.CommunicationManager.ExportKey(pwd);
                                    // An empty or whitespace key writes no file and is reported as
                                    // an error.
                                    if (!string.IsNullOrWhiteSpace(key))
                                        File.WriteAllText(filename, key, Encoding.UTF8);
                                    else
                                        error = "The exported key is empty.";
                                }
                                catch (Exception ex)
                                {
                                    error = ex.Message;
                                }
                            }).ContinueWith(x =>
                            {
                                // The continuation runs on the scheduler taken from the context of
                                // the thread running the command, so IsBusy is cleared and the
                                // message box is shown there.
                                ParentVM.IsBusy = false;
                                if (string.IsNullOrWhiteSpace(error))
                                {
                                    FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, CommonUI.Dialogs.MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfully);
                                }
                                else
                                {
                                    FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Resources.MessageBoxCaption, error);
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        }
                    },
                    () =>
                    {
                        return true;
                    });
            }
        }

        /// <summary>
        /// Asks for an existing key file first, then opens the same dialog in import mode with that
        /// path filled in. The file actually read is vm.PathKey as it stands after the dialog
        /// closes.
        /// </summary>
        public ICommand ImportKeyCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var fileDlg = new OpenFileDialog();
                        fileDlg.DefaultExt = ".key";
                        fileDlg.Filter = Resources.KeyFormat;
                        fileDlg.CheckFileExists = true;
                        fileDlg.CheckPathExists = true;
                        var res = fileDlg.ShowDialog();
                        if (res == true)
                        {
                            var view = new ExportKey();
                            var vm = new ExportKeyViewModel(view)
                            {
                                ModeExport = false,
                                PathKey = fileDlg.FileName
                            };
                            view.DataContext = vm;
                            view.Owner = ParentVM.Hwnd;
                            res = view.ShowDialog();
                            if (res == true)
                            {
                                var pwd = DiffieHellman.EcDiffieHellman(vm.Password);
                                var error = string.Empty;
                                Task.Factory.StartNew(() =>
                                {
                                    ParentVM.IsBusy = true;
                                    var key = string.Empty;
                                    try
                                    {
                                        // Reading the file inside the try means a missing or
                                        // unreadable file is reported through the error message
                                        // box, like a failed import.
                                        key = File.ReadAllText(vm.PathKey, Encoding.UTF8);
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
                                    {
                                        FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, CommonUI.Dialogs.MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfully);
                                    }
                                    else
                                    {
                                        FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Resources.MessageBoxCaption, error);
                                    }
                                }, TaskScheduler.FromCurrentSynchronizationContext());
                            }
                        }
                    },
                    () =>
                    {
                        return true;
                    });
            }
        }

        /// <summary>
        /// Runs the vacuum and then reloads the size on a background task. ContinueWith runs
        /// whether or not the task faulted, so IsBusy is cleared either way; if Vacuum throws,
        /// _dbSize keeps its old value. The command is disabled while this item or its parent is
        /// busy.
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
                            _dbSize = ParentVM.CommunicationManager.GetCurrentDbSize();
                        }).ContinueWith(x => 
                        {
                            ParentVM.IsBusy = false;
                            Notify(nameof(DbSize));
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    },
                    () =>
                    {
                        return !IsBusy && !ParentVM.IsBusy;
                    });
            }
        }

        /// <summary>
        /// Each pair holds the raw dictionary key and its single-line display text; GetSelected
        /// reads the grid rows back as these pairs.
        /// </summary>
        public MTObservableCollection<KeyValuePair<string, string>> Messages { get; set; }

        public string SelectedItem { set; get; }

        /// <summary>
        /// When ParentVM is set, it refreshes the log state and database size from the server.
        /// Assigning _logEnabled directly skips the setter, so no server call is made to switch
        /// logging.
        /// </summary>
        public void FillItems()
        {
            if (ParentVM != null)
            {
                DebugLogResult dbgEnbabled = ParentVM.CommunicationManager.IsDebugLogEnabled();
                _logEnabled = dbgEnbabled.IsEnabled;
                _dbSize = ParentVM.CommunicationManager.GetCurrentDbSize();
            }
            Notify(nameof(LogEnabled));
            Messages.Clear();

            foreach (var pair in DoNotShowStatus.Dictionary)
            {
                // Line breaks become spaces so that each message fits on one grid row.
                var message = pair.Key.Replace("\r", " ").Replace("\n", " ");
                // Keys can be format strings; placeholders {0} to {6} are each filled with "...".
                // For example, "Rule {0} saved" is shown as "Rule ... saved".
                message = string.Format(message, "...", "...", "...", "...", "...", "...", "...");
                Messages.Add(new KeyValuePair<string, string>(pair.Key, message));
            }
        }

        /// <summary>
        /// Enabled only when the server reports a non-blank log path that exists as a directory on
        /// this machine.
        /// </summary>
        private bool CanOpenFolder()
        {
            if (string.IsNullOrWhiteSpace(_debugLogPath))
            {
                _debugLogPath = ParentVM.CommunicationManager.GetDebugLogPath();
            }
            if (string.IsNullOrWhiteSpace(_debugLogPath))
                return false;

            if (!Directory.Exists(_debugLogPath))
                return false;

            return true;
        }

        /// <summary>
        /// Fetches the log path again at run time rather than using the cached _debugLogPath, opens
        /// it through the shell, and shows any failure in an error box.
        /// </summary>
        public ICommand OpenFolderLocation
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var fullName = ParentVM.CommunicationManager.GetDebugLogPath();
                        if (string.IsNullOrWhiteSpace(fullName))
                            return;

                        try
                        {
                            System.Diagnostics.Process.Start(fullName);
                        }
                        catch(Exception ex)
                        {
                            FlatMessageBoxViewModel.Show(
                                ParentVM.Hwnd, 
                                CommonUI.Dialogs.MessageBoxType.Error, 
                                Resources.MessageBoxCaption, 
                                ex.Message);
                        }
                    },
                    () =>
                    {
                        return CanOpenFolder();
                    });
            }
        }

        /// <summary>
        /// Shows the same resource text that the constructor assigns to ItemName.
        /// </summary>
        public string Title
        {
            get
            {
                return Resources.Advanced;
            }
        }

        public override string GetIconName()
        {
            return "Settings";
        }

        public override string GetBigIconName()
        {
            return "Settings";
        }

        /// <summary>
        /// Builds the breadcrumb shown for this node, for example "Home &gt; Configuration &gt;
        /// General &gt; " followed by ItemName.
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append("Configuration > General > ");
            sb.Append(ItemName);
            return sb.ToString();
        }
    }
}

/*
 * Lists the files of a server-configured folder in a WPF data grid and lets the user open, delete
 * or browse them. The folder comes from the settings fetched in the constructor:
 * ContainerForExportFiles in Lists mode, ContainerForReportFiles otherwise. RefreshList starts a
 * BackgroundWorker that rebuilds Files through FillItems, and the completed handler copies the
 * result into FilesRecords. UpdateUI then posts a full property refresh to the captured
 * synchronization context. The commands act on the rows selected in the window's "FilesList" grid,
 * and they are blocked while this item or its parent view model is busy.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using System.Linq.Expressions;
using Cyverex.PolicyManagerUI.Utils;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.PolicyManagerUI.Dialogs.CsvEditor;
using Cyverex.PolicyManagerUI.View;
using System.Threading;
using Cyverex.PolicyManager.Common;
using System.Threading.Tasks;

namespace Cyverex.PolicyManagerUI
{
	#region ReportFile

	/// <summary>
	/// Holds one grid row. Name, Date and Size are ready-made display strings, and DateTimeFld is
	/// the local-time value that FillItems sorts by.
	/// </summary>
	public class ReportFile : VMBase
	{
		private bool _isSelected;

		public DateTime DateTimeFld  { get; set; }

		public string File { get; set; }
		public string Name { get; set; }
		public string Date { get; set; }
		public string Size { get; set; }

		public bool IsSelected
		{
			get => _isSelected;
			// Raises the change notification on every assignment, even when the value has not
			// changed.
			set
			{
				_isSelected = value;
				Notify("IsSelected");
			}
		}
	}

	#endregion

	/// <summary>
	/// Работа с файлами
	/// </summary>
	class ReportsFiles : LeftTreeItem
	{
		//Use a PInvoke to release the handle of the Process.
		[DllImport( "kernel32", CharSet = CharSet.Auto, SetLastError = true )]
		public static extern bool CloseHandle( IntPtr handle );

		/// <summary>
		/// Возможность удаления файлов
		/// </summary>
		public bool CanDeleteFilesCommand()
		{
			return !IsBusy && !ParentVM.IsBusy;
		}

		/// <summary>
		/// Команда удаления файлов
		/// </summary>
		public ICommand DeleteFilesCommand
		{
			get
			{
				return new RCommand(() =>
				{
					if (IsBusy || ParentVM.IsBusy)
					{
						return;
					}
					// The selection is read from the visual tree, not from a bound property, so
					// the command does nothing if no grid named "FilesList" exists under the main
					// window.
					var localDataGrid = WpfUtils.FindChild<DataGrid>(Application.Current.MainWindow, "FilesList");

					if (localDataGrid == null || localDataGrid.SelectedItems == null) return;

					if (localDataGrid.SelectedItems.Count == 0) return;

					//Для удаления файлов при запуске в отдельном потоке
					var toDelete = new List<string>();

					#region Анализ выбранных файлов

					foreach (ReportFile file in localDataGrid.SelectedItems)
					{
						if (!String.IsNullOrWhiteSpace(file.File))
						{
							try
							{
								// Entries ending in ".exe" or ".com" are dropped from the list,
								// compared case-sensitively. A path that makes GetExtension throw
								// is logged and skipped.
								var ext = Path.GetExtension(file.File);
								if (ext == ".exe" || ext == ".com")
								{
									continue;
								}
								toDelete.Add(file.File);
							}
							catch (Exception exc)
							{
								PM.GetLog().Trace(exc, "Prepeare delete file>");
							}
						}
					}

					#endregion

					// The confirmation appears even when every selected entry was filtered out.
					// Answering Yes then does nothing, because toDelete is empty.
					var qres = FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete);

					if (qres != MessageBoxResult.Yes) return;

					if (toDelete.Count > 0)
					{
						#region Запуск процесса удаления всех выбранных файлов

						// Deletion runs on a pool thread, and each file is tried on its own, so
						// one failure does not stop the rest. The continuation runs on the
						// synchronization context captured when the command runs, so it clears the
						// busy flag and reloads the list on that thread.
						Task.Factory.StartNew(() =>
						{
							ParentVM.IsBusy = true;
							foreach (string file in toDelete)
							{
								try
								{
									System.IO.File.Delete(file);
								}
								catch (Exception exc)
								{
									PM.GetLog().Trace(exc, "Delete file>");
								}
							}
						}).ContinueWith(x =>
						{
							ParentVM.IsBusy = false;
							RefreshList();
						}, TaskScheduler.FromCurrentSynchronizationContext());
					}
					#endregion
				}, CanDeleteFilesCommand);
			}
		}

		#region Стандарные реализации

		/// <summary>
		/// For an item named "Reports", this returns "Home &gt; Reports".
		/// </summary>
		public override string GetLocationPath()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Home");
			sb.Append(" > ");
			sb.Append(ItemName);
			return sb.ToString();
		}

		#endregion

		#region Работа с интерфейсом

		public string HelpText
		{
			get
			{
				if (PmSettings == null)
				{
					return "";
				}

				// Help text is shown only when settings were loaded but the folder for this mode
				// is blank. Missing settings give an empty string.
				if (string.IsNullOrWhiteSpace(_type == ContainerType.Lists
						? PmSettings.ContainerForExportFiles
						: PmSettings.ContainerForReportFiles))
				{
					return _type == ContainerType.Lists
						? Resources.DontspecifiedList
						: Resources.DontspecifiedReport;
				}
				return "";
			}
		}

		public Visibility ShowHelpText
		{
			get
			{
				return ShowMainControls != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Открываем csv файлы в программе по умолчанию
		/// </summary>
		public bool UseDefaultProgram
		{
			// Outside Lists mode this always returns true, so .csv files are opened by the system
			// handler there. In Lists mode the value is read from Settings.Default once and then
			// cached.
			get
			{
				if (_type != ContainerType.Lists)
				{
					return true;
				}
				if (!_useDefaultProgram.HasValue)
				{
					_useDefaultProgram = Settings.Default.UseDefaultForCSV;
				}
				return (bool)_useDefaultProgram;
			}
			set
			{
				// Assigning null clears the cache without changing Settings.Default, so the next
				// read loads the stored value again.
				_useDefaultProgram = value;
				if (_useDefaultProgram != null)
				{
					Settings.Default.UseDefaultForCSV = (bool)_useDefaultProgram;
				}
				Notify(() => UseDefaultProgram);
			}
		}

		/// <summary>
		/// Показываем ли чекбокс для открытия csv файлов в программе по умолчанию
		/// </summary>
		public Visibility ShowCsvCheckbox
		{
			get
			{
				return _type == ContainerType.Lists ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public Visibility ShowMainControls
		{
			get
			{
				if (PmSettings == null)
				{
					return Visibility.Collapsed;
				}
				return string.IsNullOrWhiteSpace(_type == ContainerType.Lists
					? PmSettings.ContainerForExportFiles
					: PmSettings.ContainerForReportFiles)
					? Visibility.Collapsed
					: Visibility.Visible;
			}
		}

		private void UpdateUI()
		{
			// The context is captured lazily if the constructor ran without one. If none can be
			// found, nothing is refreshed.
			if (_syncCtx == null)
			{
				_syncCtx = SynchronizationContext.Current;
			}

			if (_syncCtx != null)
			{
				_syncCtx.Post((a) =>
				{
					// InvalidateRequerySuggested makes WPF query the CanExecute methods again.
					// Notify("") on both view models signals that every property changed, which is
					// how the rebuilt FilesRecords reaches the view.
					CommandManager.InvalidateRequerySuggested();
					Notify("");
					ParentVM.Notify("");
				}, null);
			}
		}

		#endregion

		#region Обработчики элементов интерфейса

		/// <summary>
		/// Обновить данные
		/// </summary>
		public void RefreshList()
		{
			IsBusy = true;
			UpdateUI();
			try
			{
				// A refresh requested while the worker is still running is not queued. IsBusy
				// stays true until the running pass completes.
				if (!_worker.IsBusy)
				{
					_worker.RunWorkerAsync();
				}
			}
			catch (Exception exc)
			{
				PM.GetLog().Trace(exc, "RefreshList>>");
				IsBusy = false;
				UpdateUI();
			}

		}

		private void WorkerDoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread. The worker captures any exception from FillItems, and the
			// completed handler still runs.
			FillItems();
		}

		private void WorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			IsBusy = false;
			// A new collection is built each time, and Files must already hold the sorted list
			// that FillItems assigned.
			FilesRecords = new MTObservableCollection<ReportFile>(Files);
			UpdateUI();
		}

		public bool CanOpenFilesCommand()
		{
			return !IsBusy && CurrentSelObject != null && !ParentVM.IsBusy;
		}

		/// <summary>
		/// Открыть файл/файлы
		/// </summary>
		public ICommand OpenFilesCommand
		{
			get
			{
				return new RCommand(() =>
				{
					try
					{
						if (IsBusy || CurrentSelObject == null || ParentVM.IsBusy)
						{
							return;
						}
						var localDataGrid = WpfUtils.FindChild<DataGrid>(Application.Current.MainWindow, "FilesList");

						if (localDataGrid == null || localDataGrid.SelectedItems == null) return;

						if (localDataGrid.SelectedItems.Count == 0) return;

						//Для открытия файлов при запуске
						var toRun = new List<string>();

						#region Анализ выбранных файлов

						foreach (ReportFile file in localDataGrid.SelectedItems)
						{
							if (!String.IsNullOrWhiteSpace(file.File))
							{
								toRun.Add(file.File);
							}
						}

						#endregion

						#region Запуск программ для всех выбранных файлов

						foreach (var file in toRun)
						{
							var ext = Path.GetExtension(file);

							// In Lists mode with the default-program option off, each .csv file
							// opens in the built-in editor as a modal dialog. The loop waits until
							// that dialog closes before moving to the next file.
							if (_type == ContainerType.Lists && !UseDefaultProgram)
							{
								if ((ext ?? "").ToLower() == ".csv")
								{
									//Используем встроенный просмоторщик csv
									var editorModel = new ViewCsvModel(ParentVM, ViewCsvWorkingMode.EditExistingFile, file, null);
									var editorDialog = new ViewCsvDlg()
									{
										DataContext = editorModel
									};

									editorModel.Hwnd = editorDialog;
									editorDialog.Owner = ParentVM.Hwnd;
									editorDialog.ShowDialog();
									continue;
								}
							}

							try
							{
								if (string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".com", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								// Process.Start hands the path to the shell, which launches
								// whatever program is registered for the extension.
								Process process = Process.Start(file);
								if (process != null)
								{
									IntPtr handle = process.Handle;
									if (process.Handle != IntPtr.Zero)
									{
										process.Dispose();
									}
								}
							}
							catch (Exception exc)
							{
								// A failed .html launch shows an error and returns at once, so the
								// remaining selected files are not opened. Other failures are only
								// logged.
								if (ext == ".html")
								{
									FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error, Resources.MessageBoxCaption, Resources.NoDefaultHtmlApp);
									return;
								}
								PM.GetLog().Trace(exc, "OpenFilesCommand>>");
							}
						}
						#endregion
					}
					catch (Exception ex)
					{
						PM.GetLog().Error("OpenFilesCommand", ex);
					}
				}, CanOpenFilesCommand);
			}
		}

		public ICommand DataGridDoubleClick
		{
			get
			{
				return new RCommand(() =>
				{
					// Delegates to a fresh OpenFilesCommand, whose own busy and selection checks
					// decide whether anything opens.
					OpenFilesCommand.Execute(null);
				});
			}
		}

		private bool CanOpenFolder()
		{
			if (PmSettings == null)
			{
				return false;
			}
			// Uses the same choice of folder setting as HelpText, ShowMainControls and FillItems.
			if (string.IsNullOrWhiteSpace(_type == ContainerType.Lists
					? PmSettings.ContainerForExportFiles
					: PmSettings.ContainerForReportFiles))
			{
				return false;
			}
			return true;
		}

		public ICommand OpenFolderLocation
		{
			get
			{
				return new RCommand(() =>
				{
					if (PmSettings == null)
					{
						return;
					}
					var dir = _type == ContainerType.Lists ? PmSettings.ContainerForExportFiles : PmSettings.ContainerForReportFiles;

					if (String.IsNullOrWhiteSpace(dir))
					{
						return;
					}
					try
					{
						// Opening a directory path through the shell shows it in the system file
						// browser. A failure is reported to the user with the exception message.
						Process.Start(dir);
					}
					catch (Exception exc)
					{
						FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, exc.Message);
						return;
					}
				}, CanOpenFolder);
			}
		}

		#endregion

		#region Public methods and properties

		string LabelName { get; set; }

		public ContainerType ContainerMode
		{
			get
			{
				return _type;
			}
		}

		public ReportFile CurrentSelObject
		{
			get
			{
				return _currentSelObject;
			}
			set
			{
				_currentSelObject = value;
				UpdateUI();
			}
		}

		public List<ReportFile> Files
		{
			get; set;
		}

		public MTObservableCollection<ReportFile> FilesRecords
		{
			get; set;
		}

		#endregion

		#region Private methods and properties

		private readonly BackgroundWorker _worker = new BackgroundWorker();
		private System.Nullable<bool> _useDefaultProgram = null;
		private SynchronizationContext _syncCtx = null;
		private ContainerType _type;
		private ReportFile _currentSelObject;

		public static string GetLenght(string filename)
		{
			// The length is read outside the try block, so a missing file throws to the caller.
			long len = new FileInfo(filename).Length;
			try
			{
				string[] sizes = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };

				if (len == 0)
					return "0" + sizes[0];

				long bytes = Math.Abs(len);
				// The unit is picked from log base 1024. For 1536 bytes, log is about 1.06, so
				// place is 1 and the result is 1.5 followed by " KB". The number uses the current
				// culture's decimal separator.
				int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
				double num = Math.Round(bytes / Math.Pow(1024, place), 1);

				return (Math.Sign(len) * num).ToString() + sizes[place];
			}
			catch (Exception)
			{
			}
			return String.Empty;
		}

		private Cyverex.PolicyManager.Common.PolicyManagerSettings PmSettings { get; set; }

		/// <summary>
		/// Первоначальная загрузка данных с сервера
		/// </summary>
		public void UpdateSettings()
		{
			// Fetches the settings from the server synchronously, and all later folder choices
			// read the result.
			PmSettings = ParentVM.CommunicationManager.GetSettings();
		}

		/// <summary>
		/// Данные для грида в виде коллекции
		/// </summary>
		protected void FillItems()
		{
			// Files is cleared first, so if the settings are missing the grid ends up empty.
			Files.Clear();
			if (PmSettings == null)
			{
				return;
			}

			string searchPath = _type == ContainerType.Lists ? PmSettings.ContainerForExportFiles : PmSettings.ContainerForReportFiles;
			// Searches all subfolders recursively. Any path that contains "Template.csv" is left
			// out.
			foreach (string file in Directory.EnumerateFiles(searchPath, "*.*", SearchOption.AllDirectories))
			{
				DateTime tmp = File.GetLastWriteTime(file);
				if (!file.Contains("Template.csv"))
				{
					Files.Add(new ReportFile { Name = Path.GetFileName(file), Date = tmp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), Size = GetLenght(file), File = file, DateTimeFld = tmp.ToLocalTime() });
				}
			}

			// Sorts newest first by last write time. The sort replaces the list rather than
			// reordering it in place.
			IOrderedEnumerable<ReportFile> orderedEnum = from i in Files.ToArray()
														 orderby i.DateTimeFld descending
														 select i;
			Files = orderedEnum.ToList();
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		public ReportsFiles(ConfigWindowViewModel parentVM, string name, ContainerType type)
		{
			// Captures the creating thread's context, normally the UI thread. No refresh starts
			// here, so RefreshList must be called to fill the grid.
			_syncCtx = SynchronizationContext.Current;
			ParentVM = parentVM;
			_type = type;
			ItemName = name;
			Files = new List<ReportFile>();
			UpdateSettings();
			_worker.DoWork += WorkerDoWork;
			_worker.RunWorkerCompleted += WorkerRunWorkerCompleted;
		}
		#endregion

		#region Helpers

		/// <summary>
		/// Путь к страничке из помощи
		/// </summary>
		public override string GetHelpUrl()
		{
			// Lists mode returns one fixed help article address, and every other mode returns a
			// second one.
			switch (_type)
			{
				case ContainerType.Lists:
					{
						return "https://support.vendor.example/hc/en-us/articles/360033769331";
					}
				default:
					{
						return "https://support.vendor.example/hc/en-us/articles/360033407532";
					}
			}
		}

		/// <summary>
		/// The icon resource key depends only on the mode: Lists gets the list-data icon and every
		/// other mode gets the reports icon.
		/// </summary>
		public override string GetIconName()
		{
			switch (_type)
			{
				case ContainerType.Lists:
					{
						return "ListDataSmall";
					}
				default:
					{
						return "ReportsSmall";
					}
			}
		}

		public override string GetBigIconName()
		{
			switch (_type)
			{
				case ContainerType.Lists:
					{
						return "ListDataBig";
					}
				default:
					{
						return "ReportsBig";
					}
			}
		}

		#endregion
	}
}

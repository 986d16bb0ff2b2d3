/*
 * Lets the user pick a remote file by listing a folder through the communication manager, or by
 * uploading a local file into that folder. Changing Folder or FilterString reruns the listing on a
 * background task, and the results are applied on the UI thread. A version counter makes sure only
 * the newest run's results are kept. The type-description cache is filled from both the background
 * listing and the upload continuation, so access to it is locked. SelectedItem and the window's
 * DialogResult carry the choice back to the caller.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.OpenFile
{
	/// <summary>
	/// OpenFile Dialog View Model
	/// </summary>
	public sealed class OpenFileDialogViewModel : VMBase
	{
		private readonly CommunicationMgr communicationMgr;
		private string _folder;
		private string _filter;
		private bool _isBusy;
		/// <summary>
		/// Incremented once per DoFilter call; a completing run compares it with the value it
		/// captured to detect that a newer run has started.
		/// </summary>
		private int _filterVersion;
		/// <summary>
		/// Keys ignore case, so ".CSV" and ".csv" share one entry.
		/// </summary>
		private readonly Dictionary<string, string> fileTypeDescriptionCache  = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="communicationMgr"></param>
		public OpenFileDialogViewModel(CommunicationMgr communicationMgr)
			: base()
		{
			this.communicationMgr = communicationMgr;
		}

		/// <summary>
		/// Window Handle
		/// </summary>
		public Window Hwnd { get; set; }

		/// <summary>
		/// Folder
		/// </summary>
		public string Folder
		{
			get { return _folder; }
			set
			{
				_folder = value;
				Notify("Folder");
				// Every assignment starts a new listing, even when the value is unchanged.
				DoFilter();
			}
		}

		/// <summary>
		/// FilterString
		/// </summary>
		public string FilterString
		{
			get { return _filter; }
			set
			{
				_filter = value;
				Notify("FilterString");
				DoFilter();
			}
		}

		/// <summary>
		/// IsBusy
		/// </summary>
		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				_isBusy = value;
				Notify("");
			}
		}

		private void DoFilter()
		{
			List<OpenFileDialogItemViewModel> items = null;
			Exception error = null;
			// The increment runs on the calling thread before the task starts, so each run
			// captures a unique version.
			var version = ++_filterVersion;

			IsBusy = true;

			Task.Factory.StartNew(() =>
			{
				try
				{
					items = Filter(Folder, FilterString);
				}
				catch (Exception ex)
				{
					error = ex;
				}
			}).ContinueWith(x =>
			{
				// Stale results are dropped. For example, if the filter is set to "a" (version 1)
				// and then to "ab" (version 2), run 1 finishing later sees 2 and returns, and
				// IsBusy stays true until run 2 completes.
				if (version != _filterVersion)
					return;

				IsBusy = false;

				if (error != null)
				{
					FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, error.Message);
					return;
				}

				// A new collection is built and announced explicitly, because the FileList setter
				// raises no change notification.
				FileList = new MTObservableCollection<OpenFileDialogItemViewModel>();

				foreach (var item in items)
					FileList.Add(item);

				Notify("FileList");

			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Root directories
		/// </summary>
		public MTObservableCollection<OpenFileDialogItemViewModel> FileList { get; set; }


		/// <summary>
		/// SelectedItem
		/// </summary>
		public OpenFileDialogItemViewModel SelectedItem { get; set; }


		/// <summary>
		/// Browse folder command
		/// </summary>
		public ICommand BrowseCommand
		{
			get
			{
				return new RCommand(() =>
				{
					var view = new Dialogs.DirectoryBrowseDialog.DirectoryBrowseDialogView();

					var viewModel = new DirectoryBrowseDialog.DirectoryBrowseDialogViewModel(Folder, RootNode.GetRootNode().CommunicationManager)
					{
						Hwnd = view
					};

					view.DataContext = viewModel;

					if (view.ShowDialog().GetValueOrDefault())
					{
						if (viewModel.SelectedItem != null)
						{
							// Assigning Folder triggers DoFilter, which refreshes the list for the
							// chosen folder.
							Folder = viewModel.SelectedItem.Path;
						}
					}
				}, (obj) =>
				{
					return true;
				});
			}
		}

		/// <summary>
		/// Upload command
		/// </summary>
		public ICommand UploadCommand
		{
			get
			{
				return new RCommand(() =>
				{
					var fileDialog = new System.Windows.Forms.OpenFileDialog
					{
						CheckFileExists = true,
						CheckPathExists = true,
						InitialDirectory = Directory.GetCurrentDirectory(),
					};

					// The resource text is split on ':'. The first part becomes the dialog filter,
					// and an optional second part is parsed as the filter index.
					var filterList = Properties.Resources.CSV_FileFormat.Split(':');

					if (filterList.Length > 0)
						fileDialog.Filter = filterList[0];

					if (filterList.Length > 1)
						fileDialog.FilterIndex = Convert.ToInt32(filterList[1]);
					

					var dlgResult = fileDialog.ShowDialog(new Wpf32Window(Hwnd));

					if (dlgResult == System.Windows.Forms.DialogResult.OK)
					{
						var localPath = fileDialog.FileName;

						var fileApi = Utils.FileApiFileUtils.CreateLocal(localPath, Folder, communicationMgr);

						Exception error = null;

						IsBusy = true;

						Task.Factory.StartNew(() =>
						{
							try
							{
								fileApi.Upload();

								// After the upload, a remote handle is built from the resulting
								// remote path and that file is downloaded before the item is
								// offered.
								fileApi = Utils.FileApiFileUtils.CreateRemote(fileApi.RemotePath, communicationMgr);
								fileApi.Download();
							}
							catch (Exception ex)
							{
								error = ex;
							}
						}).ContinueWith(x =>
						{
							IsBusy = false;

							if (error != null)
							{
								FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, error.Message);
								return;
							}

							// The item is built locally with the current time instead of listing
							// the folder again.
							var itemVM = new OpenFileDialogItemViewModel
							{
								Path = fileApi.RemotePath,
								Name = fileApi.Name,
								Modified = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
								Type = GetFileTypeDescription(Path.GetExtension(fileApi.RemotePath))
							};

							// FileList is null until a listing has completed, so the add is
							// skipped in that case, but the item is still selected and returned.
							FileList?.Add(itemVM);
							SelectedItem = itemVM;

							Hwnd.DialogResult = true;
							Hwnd.Close();

						}, TaskScheduler.FromCurrentSynchronizationContext());
					}
				}, (obj) =>
				{
					// Uploads are blocked while a listing or an upload is in progress.
					return !IsBusy;
				});
			}
		}



		/// <summary>
		/// Select command
		/// </summary>
		public ICommand SelectCommand
		{
			get
			{
				return new RCommand(() =>
				{
					if (SelectedItem == null)
						return;

					Hwnd.DialogResult = true;
					Hwnd.Close();
				}, (obj) =>
				{
					return SelectedItem != null;
				});
			}
		}

		private List<OpenFileDialogItemViewModel> Filter(string folder, string filter)
		{
			var resultFilteredItems = new List<OpenFileDialogItemViewModel>();

			var items = communicationMgr.ListFiles(folder, filter, 500);

			foreach (var item in items)
			{
				resultFilteredItems.Add(new OpenFileDialogItemViewModel
				{
					Name = item.Name,
					Path = item.Path,
					Modified = item.LastModified.ToString("yyyy-MM-dd HH:mm:ss"),
					Type = GetFileTypeDescription(Path.GetExtension(item.Path))
				});
			}

			// Modified is a zero-padded, year-first string, so string order matches time order and
			// the newest files come first.
			resultFilteredItems = resultFilteredItems.OrderByDescending(a => a.Modified).ToList();

			return resultFilteredItems;
		}

		/// <summary>
		/// Get corresponding filetypes to display in dialog
		/// </summary>
		/// <param name="ext"></param>
		/// <returns></returns>
		private string GetFileTypeDescription(string ext)
		{
			// The lookup and the store use separate locks, so two threads may both compute a
			// description for the same extension, and the later store simply overwrites the entry.
			lock (fileTypeDescriptionCache)
			{
				if (fileTypeDescriptionCache.TryGetValue(ext, out var cachedtype))
					return cachedtype;
			}

			var fileType = Utils.FileDescriptionUtils.GetFileTypeDescription(ext);
			lock (fileTypeDescriptionCache)
			{
				// A null description is cached as the extension itself, so the lookup is not
				// repeated for that extension.
				fileTypeDescriptionCache[ext] = fileType ?? ext;
			}

			return fileType ?? ext;			
		}
	}
}

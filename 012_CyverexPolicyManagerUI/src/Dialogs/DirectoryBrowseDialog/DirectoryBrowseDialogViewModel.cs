/*
 * Drives a folder picker that lists the server's directories as tree roots and returns the chosen
 * one. The constructor starts the root listing at once. Each DirectoryBrowseTreeItem loads its own
 * children later and reports selection back through SelectedItem, which OKCommand requires before
 * it closes the dialog.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.ADViews;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.DirectoryBrowseDialog
{
	/// <summary>
	/// Directory Browse Dialog View Model
	/// </summary>
	public sealed class DirectoryBrowseDialogViewModel : VMBase
	{
		/// <summary>
		/// Items
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<DirectoryBrowseTreeItem> Items { get; } = new System.Collections.ObjectModel.ObservableCollection<DirectoryBrowseTreeItem>();

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="path"></param>
		/// <param name="communicationMgr"></param>
		public DirectoryBrowseDialogViewModel(string path, CommunicationMgr communicationMgr)
			: base()
		{
			InitPath = path;
			CommunicationMgr = communicationMgr;

			// Init only starts the listing, so Items is still empty when the constructor returns.
			// It fills in later on the synchronization context that was current at construction.
			Init();
		}

		/// <summary>
		/// Window Handle
		/// </summary>
		public Window Hwnd { get; set; }

		/// <summary>
		/// Init path
		/// </summary>
		public string InitPath { get; }

		/// <summary>
		/// CommunicationMgr
		/// </summary>
		public CommunicationMgr CommunicationMgr { get; }

		/// <summary>
		/// SelectedItem
		/// </summary>
		public DirectoryBrowseTreeItem SelectedItem { get; set; }

		/// <summary>
		/// OK command
		/// </summary>
		public ICommand OKCommand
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
					// OK stays disabled until the selected node has a non-blank Path.
					return SelectedItem != null && !string.IsNullOrWhiteSpace(SelectedItem.Path);
				});
			}
		}

		private void Init()
		{
			List<FileApiDirectoryItemInfo> items = null;
			Exception error = null;

			Task.Factory.StartNew(() =>
			{
				try
				{
					// This call passes null, while the tree items pass their own Path to list
					// their children.
					items = CommunicationMgr.ListDirectories(null);
				}
				catch (Exception ex)
				{
					error = ex;
				}
			}).ContinueWith(x =>
			{
				if (error != null)
				{
					// On failure the error is shown and Items stays empty.
					FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, error.Message);
					return;
				}

				foreach (var item in items)
				{
					Items.Add(new DirectoryBrowseTreeItem
					{
						ParentVM = this,
						DisplayName = item.Name,
						Path = item.Path,
						IsDrive = item.IsDrive
					});
				}

				Notify("Items");

			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
	}
}

/*
 * Starts an update check through the communication manager on a background task and polls it once
 * a second until its status is no longer Pending or InProgress. It then reports the outcome on the
 * UI thread and closes the dialog window. The worker and the continuation share the asyncOperation
 * field and a captured error variable. Hwnd must be assigned before either command runs, because
 * both commands set its DialogResult and close it.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.CheckForUpdatesDialog
{
	/// <summary>
	/// CheckForUpdatesDialogViewModel
	/// </summary>
	internal sealed class CheckForUpdatesDialogViewModel : VMBase
	{
		/// <summary>
		/// Holds the latest polled state of the update check; each poll replaces it with the
		/// response for the same Id.
		/// </summary>
		private AsyncOperationResponse asyncOperation;

		/// <summary>
		/// Window Handle
		/// </summary>
		public Window Hwnd { get; set; }

		/// <summary>
		/// CommunicationManager
		/// </summary>
		public CommunicationMgr CommunicationManager { get; set; }

		/// <summary>
		/// Current AsyncOperation
		/// </summary>
		public AsyncOperationResponse AsyncOperation
		{
			get
			{
				return asyncOperation;
			}
		}

		/// <summary>
		/// CheckForUpdates command
		/// </summary>
		public ICommand CheckForUpdatesCommand
		{
			get
			{
				return new RCommand(() =>
				{
					Exception error = null;

					// The continuation is scheduled on the synchronization context that is current
					// when the command executes, so it may touch the window, while the polling
					// loop stays off the UI thread.
					Task.Factory.StartNew(() =>
					{
						try
						{
							asyncOperation = CommunicationManager.CheckForUpdatesAsync();

							if (asyncOperation != null)
							{
								// A null response skips polling and falls through to the success
								// branch, because every status test below uses ?. and yields
								// false.
								while (asyncOperation.Status == AsyncOperationStatusEnum.InProgress
									|| asyncOperation.Status == AsyncOperationStatusEnum.Pending) // Until finished or failed
								{
									Thread.Sleep(1000);
									asyncOperation = CommunicationManager.CheckAsyncOperation(asyncOperation.Id);
								}
							}
						}
						catch (Exception ex)
						{
							error = ex;
						}

					}).ContinueWith(x =>
					{
						// An exception takes priority over status; its message is preferred, and
						// the operation's Error text is used when the message is null.
						if (error != null)
						{
							FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, string.Format(Properties.Resources.Error_CheckForUpdatesError, error?.Message ?? asyncOperation?.Error));
							Hwnd.DialogResult = false;
						}
						else if (asyncOperation?.Status == AsyncOperationStatusEnum.Failed)
						{
							FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, string.Format(Properties.Resources.Error_CheckForUpdatesError, asyncOperation?.Error));
							Hwnd.DialogResult = false;
						}
						else if (asyncOperation?.Status == AsyncOperationStatusEnum.NotFound)
						{
							FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, string.Format(Properties.Resources.Error_CheckForUpdatesError, "Not found"));
							Hwnd.DialogResult = false;
						}
						else
						{
							// Any status other than Failed or NotFound after polling ends,
							// including a null operation, counts as success.
							Hwnd.DialogResult = true;
						}

						Hwnd.Close();

					}, TaskScheduler.FromCurrentSynchronizationContext());
				}, (obj) =>
				{
					return true;
				});
			}
		}

		/// <summary>
		/// Close command
		/// </summary>
		public ICommand CloseCommand
		{
			get
			{
				// Cancels without touching any update check that may still be polling in the
				// background.
				return new RCommand(() =>
				{
					Hwnd.DialogResult = false;
					Hwnd.Close();

				}, (obj) => true);
			}
		}
	}
}

/*
 * A view model and a window together provide a multi-line text editor dialog. The view model holds
 * the text in TextDoc, loads it from a chosen file, saves it to a chosen file, and closes the
 * window with a positive dialog result on OK. The window connects an AvalonEdit editor to a
 * find/replace manager and applies syntax highlighting by name. It also installs XML code folding
 * and refreshes the folds every two seconds. OK and Save both use Hwnd, so a window must be
 * assigned to it first.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Indentation;
using ICSharpCode.AvalonEdit.Indentation.CSharp;

namespace Cyverex.PolicyManagerUI.View
{
	public class VMMultiLine: Cyverex.CommonUI.VMBase
	{
		public Window Hwnd { get; set; }
		public string InitialDoc { get; set; }
		public string TextDoc { get; set; }

		private void Save()
		{
			try
			{
				var dl = new Microsoft.Win32.SaveFileDialog { FileName = "default", DefaultExt = ".txt", Filter = Properties.Resources.ExtensionFilesFormatTxt };

				// Show save file dialog box
				var result = dl.ShowDialog();

				// Process save file dialog box results
				if (result != true)
					return;

				// A null TextDoc is written as an empty file, and Encoding.Unicode writes UTF-16
				// text with a byte order mark.
				System.IO.File.WriteAllText(dl.FileName, TextDoc??"",Encoding.Unicode);
			}
			catch (Exception e)
			{
				// On any failure the error is logged and shown, and the early return skips the
				// success message.
				PM.GetLog().Trace(e, "Save()>>");
				Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Properties.Resources.MessageBoxCaption, e.Message);
				return;
			}

			Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(Hwnd, CommonUI.Dialogs.MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
		}
		/// <summary>
		/// Each read of this property builds a new command object, and saving is always enabled
		/// because CanShowSaveCommand returns true.
		/// </summary>
		public System.Windows.Input.ICommand SaveCommand { get { return new CommonUI.RCommand(() => { Save(); }, () => { return CanShowSaveCommand(); }); } }
		public System.Windows.Input.ICommand OKCommand
		{
			get
			{
				return new CommonUI.RCommand(() =>
				{
					var itm = this.TextDoc;
					Hwnd.DialogResult = true;
					Hwnd.Close();
				}, () => { return true; });
			}
		}
		public System.Windows.Input.ICommand OpenCommand { get { return new CommonUI.RCommand(() => 
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.CheckFileExists = true;
			if (dlg.ShowDialog() == true)
			{
				// Open document 
				string filename = dlg.FileName;
				// ReadAllText detects a byte order mark, so files written by Save read back
				// correctly.
				TextDoc = System.IO.File.ReadAllText(filename);
				// TextDoc is an auto-property whose setter raises nothing, so the change is
				// announced here by name.
				Notify("TextDoc");
			}

		}, () => { return true; }); } }


		public bool CanShowSaveCommand()
		{
			return true;
		}
	}
	/// <summary>
	/// Interaction logic for MultiLineEditor.xaml
	/// </summary>
	public partial class MultiLineEditor : Window
	{
		FoldingManager foldingManager;
		AbstractFoldingStrategy foldingStrategy;
		FindReplaceMgr FRM = new FindReplaceMgr();


		public MultiLineEditor(string syntax = "")
		{
			InitializeComponent();

			FRM.CurrentEditor = new TextEditorAdapter(textEditor);
			FRM.ShowSearchIn = false;
			// GetWindow on the window itself returns that same window.
			FRM.OwnerWindow = Window.GetWindow(this);

			this.CommandBindings.Add(FRM.FindBinding);
			this.CommandBindings.Add(FRM.ReplaceBinding);
			this.CommandBindings.Add(FRM.FindNextBinding);


			textEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition(syntax);

			foldingStrategy = new XmlFoldingStrategy();

			textEditor.TextArea.IndentationStrategy = new DefaultIndentationStrategy();

			if (foldingStrategy != null)
			{
				// The manager is installed only once, before the first UpdateFoldings call that
				// needs it.
				if (foldingManager == null)
					foldingManager = FoldingManager.Install(textEditor.TextArea);
				foldingStrategy.UpdateFoldings(foldingManager, textEditor.Document);
			}
			else
			{
				if (foldingManager != null)
				{
					FoldingManager.Uninstall(foldingManager);
					foldingManager = null;
				}
			}

			DispatcherTimer foldingUpdateTimer = new DispatcherTimer();
			foldingUpdateTimer.Interval = TimeSpan.FromSeconds(2);
			foldingUpdateTimer.Tick += foldingUpdateTimer_Tick;
			foldingUpdateTimer.Start();
			// Stopping the timer when the window closes keeps it from refreshing folds on a closed
			// editor.
			Closed += (s, e) => foldingUpdateTimer.Stop();
		}

		void foldingUpdateTimer_Tick(object sender, EventArgs e)
		{
			if (foldingStrategy != null)
			{
				foldingStrategy.UpdateFoldings(foldingManager, textEditor.Document);
			}
		}
	}
}

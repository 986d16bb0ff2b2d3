/*
 * View model for a dialog that chooses the remote folder and file name under which a FileApiFile
 * is saved, starting from a default folder and the file's current name. Browse opens a modal
 * directory browser seeded with the current Folder and copies the chosen path back. Save writes
 * FileName and Folder onto the file, then closes the dialog through Hwnd, so Hwnd must be set
 * before Save runs.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.FileApi;
using System;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.SaveFile
{
    public sealed class SaveFileDialogViewModel : VMBase
    {
        private readonly FileApiFile _file;
        private string _folder;
        private string _fileName;
        private bool _isBusy;

        public SaveFileDialogViewModel(FileApiFile file, string defaultRemoteFolder)
        {
            // A null file throws here, but a null defaultRemoteFolder is accepted and keeps Save
            // disabled until a folder is chosen.
            _file = file ?? throw new ArgumentNullException(nameof(file));
            _folder = defaultRemoteFolder;
            _fileName = file.Name;
        }

        public Window Hwnd { get; set; }

        public FileApiFile File
        {
            get { return _file; }
        }

        public string Folder
        {
            get { return _folder; }
            set
            {
                _folder = value;
                Notify("Folder");
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                Notify("FileName");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify("");
            }
        }

        /// <summary>
        /// A new command is built on every read of this property, and it can always execute.
        /// </summary>
        public ICommand BrowseCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    DirectoryBrowseDialog.DirectoryBrowseDialogView view = new DirectoryBrowseDialog.DirectoryBrowseDialogView();
                    DirectoryBrowseDialog.DirectoryBrowseDialogViewModel viewModel = new DirectoryBrowseDialog.DirectoryBrowseDialogViewModel(Folder, RootNode.GetRootNode().CommunicationManager)
                    {
                        Hwnd = view
                    };
                    view.DataContext = viewModel;

                    // ShowDialog returns a nullable bool, and null counts as false, so cancelling
                    // leaves Folder unchanged. A true result with no selected item also keeps the
                    // old folder.
                    if (view.ShowDialog().GetValueOrDefault())
                    {
                        if (viewModel.SelectedItem != null)
                        {
                            Folder = viewModel.SelectedItem.Path;
                        }
                    }
                },
                () => { return true; });
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Returns early while a save is already marked busy.
                    if (IsBusy) return;

                    IsBusy = true;
                    _file.SetName(FileName);
                    _file.SetRemoteFolder(Folder);
                    IsBusy = false;

                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                },
                () =>
                {
                    // Save is enabled only when both fields hold non-whitespace text, so a
                    // FileName of "  " keeps it disabled.
                    return !IsBusy &&
                        !string.IsNullOrWhiteSpace(Folder) &&
                        !string.IsNullOrWhiteSpace(FileName);
                });
            }
        }
    }
}

using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The key export/import dialog: the key file (ModeExport: where the key is written; else the file read) and the
    /// password that protects the key.
    /// </summary>
    public class ExportKeyViewModel : VMBase
    {
        private readonly Window _hwnd;
        private string _pathKey;
        private string _password;

        public ExportKeyViewModel(Window hwnd)
        {
            _hwnd = hwnd;
        }

        public bool ModeExport { get; set; }

        public string PathKey
        {
            get { return _pathKey; }
            set
            {
                _pathKey = value;
                Notify(() => PathKey);
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                Notify(() => Password);
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    _hwnd.DialogResult = true;
                    _hwnd.Close();
                }, () => !string.IsNullOrWhiteSpace(PathKey) && !string.IsNullOrEmpty(Password));
            }
        }
    }
}

using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Asks for one name (a new label, a custom property) under a caption and a lead text, with a
    /// help link; OK closes the window with DialogResult true once a non-blank name is entered.
    /// </summary>
    public class EnterNewLabelDlgViewModel : VMBase
    {
        private readonly Window _hwnd;

        public EnterNewLabelDlgViewModel(Window hwnd)
        {
            _hwnd = hwnd;
        }

        public string NewLabelName { get; set; }
        public string Title { get; set; }
        public string LeadTitle { get; set; }
        public string Url { get; set; }

        public ICommand HelpCommand
        {
            get { return new RCommand(() => Process.Start(Url), () => !string.IsNullOrWhiteSpace(Url)); }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    _hwnd.DialogResult = true;
                    _hwnd.Close();
                }, () => !string.IsNullOrWhiteSpace(NewLabelName));
            }
        }
    }
}

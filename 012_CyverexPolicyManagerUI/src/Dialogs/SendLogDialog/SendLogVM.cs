using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.Dialogs.SendLogDialog
{
    /// <summary>
    /// The send-log dialog: which log goes (its name and size), to whom, for which ticket, with which comment.
    /// </summary>
    public class SendLogVM : VMBase
    {
        private string _toEmail;

        public SendLogVM(string logFileName, string logSize)
        {
            LogFileName = logFileName;
            LogSize = logSize;
        }

        public Window Hwnd { get; set; }

        public string LogFileName { get; private set; }

        public string LogSize { get; private set; }

        public string ToEmail
        {
            get { return _toEmail; }
            set
            {
                _toEmail = value;
                Notify(() => ToEmail);
            }
        }

        public string TicketId { get; set; }

        public string Comment { get; set; }

        public ICommand SendCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => !string.IsNullOrWhiteSpace(ToEmail));
            }
        }
    }
}

/*
 * Backs a credentials dialog: the window's code-behind only loads its XAML. The view model holds a
 * user name and password that raise change notifications. It offers two commands, and both close
 * the window held in Hwnd with DialogResult true. The clear command first blanks the user name and
 * can run only when the name has non-whitespace text, while the OK command can always run. Hwnd
 * must be assigned before either command executes.
 */
using Cyverex.CommonUI;
using System;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SpecifyCredentialsEx.xaml
    /// </summary>
    public partial class SpecifyCredentialsEx : Window
    {
        public SpecifyCredentialsEx()
        {
            InitializeComponent();
        }
    }

    public class SpecifyCredentialsExViewModel : VMBase
    {
        /// <summary>
        /// Window that both commands close; set it before any command runs, since each command
        /// dereferences it.
        /// </summary>
        public Window Hwnd { get; set; }

        private string _userPassword = null;
        public string UserPassword
        {
            get
            {
                return _userPassword;
            }

            set
            {
                _userPassword = value;
                Notify("UserPassword");
            }
        }

        private string _userName = null;
        public string UserName
        {
            get
            {
                return _userName;
            }

            set
            {
                _userName = value;
                Notify("UserName");
            }
        }

        /// <summary>
        /// The user name the dialog opened with.
        /// </summary>
        public string InitUserName { get; set; }

        public string ExampleText
        {
            get { return "&#9;"; }
        }

        public bool CanShowOKCommand()
        {
            return true;
        }

        /// <summary>
        /// Each read builds a new command. For example, a UserName of only spaces disables it and
        /// "admin" enables it; running it leaves UserName as an empty string when the dialog
        /// closes.
        /// </summary>
        public System.Windows.Input.ICommand ClearCredCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        UserName = string.Empty;
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    },
                    () =>
                    {
                        return !String.IsNullOrWhiteSpace(UserName);
                    }
                    );
            }
        }
        public System.Windows.Input.ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    },
                    () =>
                    {
                        return this.CanShowOKCommand();
                    }
                    );

            }
        }
    }
}

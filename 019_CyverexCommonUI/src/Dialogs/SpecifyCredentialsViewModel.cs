using System;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// View model of the credentials dialog.
    /// </summary>
    public class SpecifyCredentialsViewModel : VMBase
    {
        #region Public Methods

        /// <summary>
        /// Gets or sets UserPassword.
        /// </summary>
        public string UserPassword
        {
            get
            {
                return this._userPassword;
            }
            set
            {
                this._userPassword = value;
                this.Notify("UserPassword");
            }
        }
        /// <summary>
        /// Gets or sets UserName.
        /// </summary>
        public string UserName
        {
            get
            {
                return this._userName;
            }
            set
            {
                this._userName = value;
                this.Notify("UserName");
            }
        }

        /// <summary>
        /// Checks whether the OK command can run.
        /// </summary>
        /// <returns>Yes or not.</returns>
        public bool CanShowOKCommand()
        {
            return true;
        }
        #endregion Public Methods

        #region Commands

        /// <summary>
        /// Gets ClearCredCommand.
        /// </summary>
        public ICommand ClearCredCommand
        {
            get
            {
                return new RCommand(
               () =>
               {
                   // This clears the user name and closes the dialog with a true result, so the
                   // caller sees an empty name. It is enabled only while a name is present.
                   this.UserName = string.Empty;
                   this.Hwnd.DialogResult = true;
                   this.Hwnd.Close();
               },
               () =>
               {
                   return !string.IsNullOrWhiteSpace(this.UserName);
               });
            }
        }

        /// <summary>
        /// Gets OKCommand.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
               () =>
               {
                   this.Hwnd.DialogResult = true;
                   this.Hwnd.Close();
               },
               () =>
               {
                   return this.CanShowOKCommand();
               });
            }
        }
        #endregion Commands

        private string _userPassword;

        private string _userName;

        /// <summary>
        /// Gets or sets Hwnd.
        /// </summary>
        public Window Hwnd { get; set; }
    }

    /// <summary>
    /// View model of the password dialog.
    /// </summary>
    public class SpecifyCredentialPasswordViewModel : VMBase
    {
        #region Public Methods

        /// <summary>
        /// Gets or sets UserPassword.
        /// </summary>
        public string UserPassword
        {
            get
            {
                return this._userPassword;
            }
            set
            {
                // Any change to either password hides the mismatch warning until OK is pressed
                // again.
                this.ShowWarning = false;
                this._userPassword = value;
                this.Notify("UserPassword");
                this.Notify("PasswordMismatchVisibility");
            }
        }

        /// <summary>
        /// Gets or sets ConfirmUserPassword.
        /// </summary>
        public string ConfirmUserPassword
        {
            get
            {
                return this._confirmuserPassword;
            }
            set
            {
                this.ShowWarning = false;
                this._confirmuserPassword = value;
                this.Notify("ConfirmUserPassword");
                this.Notify("PasswordMismatchVisibility");
            }
        }

        /// <summary>
        /// Gets a value indicating whether mismatch password or not.
        /// </summary>
        public Visibility PasswordMismatchVisibility
        {
            get
            {
                if (this.ShowWarning)
                {
                    // The warning is shown only after a failed OK and only while the two values
                    // still differ by an ordinal comparison.
                    if (string.CompareOrdinal(this.UserPassword, this.ConfirmUserPassword) != 0)
                    {
                        return Visibility.Visible;
                    }
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether show warning or not.
        /// </summary>
        public bool ShowWarning { get; set; } = false;

        /// <summary>
        /// Gets or sets UserName.
        /// </summary>
        public string UserName
        {
            get
            {
                return this._userName;
            }
            set
            {
                this._userName = value;
                this.Notify("UserName");
            }
        }

        /// <summary>
        /// Checks whether the OK command can run.
        /// </summary>
        /// <returns>Yes or not.</returns>
        public bool CanShowOKCommand()
        {
            return true;
        }
        #endregion Public Methods

        #region Commands

        /// <summary>
        /// Gets OKCommand.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
               () =>
               {
                   // The two values are compared before trimming, so ones that differ only by
                   // surrounding spaces are still a mismatch.
                   if (string.CompareOrdinal(this.UserPassword, this.ConfirmUserPassword) != 0)
                   {
                       this.ShowWarning = true;
                       // Notify with an empty name refreshes every bound property, including
                       // PasswordMismatchVisibility.
                       this.Notify(string.Empty);
                       return;
                   }

                   // Each setter resets ShowWarning, which clears any warning before the dialog
                   // closes.
                   this.UserPassword = (this.UserPassword ?? string.Empty).Trim();
                   this.ConfirmUserPassword = (this.ConfirmUserPassword ?? string.Empty).Trim();
                   if (!string.IsNullOrWhiteSpace(this.UserPassword))
                   {
                       // UserName only shows whether a password is set. It never holds the
                       // password.
                       this.UserName = "<Specified>";
                   }
                   else
                   {
                       this.UserName = "<Not set>";
                   }

                   this.Hwnd.DialogResult = true;
                   this.Hwnd.Close();
               },
               () =>
               {
                   return this.CanShowOKCommand();
               });
            }
        }
        #endregion Commands

        private string _userPassword;

        private string _confirmuserPassword;

        private string _userName;

        /// <summary>
        /// Gets or sets Hwnd.
        /// </summary>
        public Window Hwnd { get; set; }
    }
}

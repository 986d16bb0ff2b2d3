using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// View model of the flat message box.
    /// </summary>
    public class FlatMessageBoxViewModel : VMBase
    {
        #region Public Properties

        /// <summary>
        /// Action invoked to run custom action for custom action button.
        /// </summary>
        public RunCustomMessageBoxAction RunCustomMessageBoxCommand;

        /// <summary>
        /// Gets or sets Parent window.
        /// </summary>
        public Window ParentHwnd { get; set; }

        /// <summary>
        /// Gets or sets View handler.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Gets or sets IsChecked state.
        /// </summary>
        public bool IsChecked { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether show checkbox.
        /// </summary>
        public bool ShowCheckbox { get; set; }

        /// <summary>
        /// Gets or sets a value indicating custom button text.
        /// </summary>
        public string CustomDelegateText { get; set; }

        /// <summary>
        /// Gets a value indicating whether show checkbox or not.
        /// </summary>
        public Visibility ShowCheckboxVisibility
        {
            get
            {
                if (ShowCheckbox)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets a value indicating whether show custom action button.
        /// </summary>
        public Visibility CustomDelegateVisibility
        {
            get
            {
                // The checkbox and the custom action button share the dialog, so the custom button
                // shows only when there is no checkbox, its text is not blank and an action is
                // set.
                if (ShowCheckbox)
                {
                    return Visibility.Collapsed;
                }

                if (string.IsNullOrWhiteSpace(CustomDelegateText))
                {
                    return Visibility.Collapsed;
                }

                if (RunCustomMessageBoxCommand == null)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets ICommand to run when user presses custom action (if action has been supplied).
        /// </summary>
        public ICommand CustomDelegate
        {
            get
            {
                // A new command object is returned on every get. It can always execute and does
                // nothing when no action is set.
                return new RCommand(
                    () =>
                    {
                        if (RunCustomMessageBoxCommand != null)
                        {
                            RunCustomMessageBoxCommand();
                        }
                    }, () => { return true; });
            }
        }

        /// <summary>
        /// Gets a value indicating whether window is topmost.
        /// </summary>
        public bool IsTopMost
        {
            get
            {
                // A dialog with an owner stays above that owner, so the box is topmost only when
                // it has no parent.
                if (ParentHwnd != null)
                {
                    return false;
                }

                return true;
            }
        }

        private MessageBoxType _windowType;

        /// <summary>
        /// Gets or sets type of mesasge box shown to user.
        /// </summary>
        public MessageBoxType WindowType
        {
            get
            {
                return _windowType;
            }

            set
            {
                _windowType = value;
                // WWidth and WHeight are derived from WindowType and Message, so the position is
                // computed here, after _windowType is set. In an object initializer, ParentHwnd
                // and Message may still be unset at this point, which is why callers set
                // WindowType again afterwards.
                if (ParentHwnd == null)
                {
                    // With no parent the box goes to the work area center. Example: a 1080-tall
                    // area and a 230-tall box give (1080 - 230) / 2 = 425.
                    WTop = (SystemParameters.WorkArea.Height - WHeight) / 2;
                    WLeft = (SystemParameters.WorkArea.Width - WWidth) / 2;
                }
                else
                {
                    try
                    {
                        // Without a window handle there is no composition target. The method then
                        // returns and leaves WLeft and WTop unchanged.
                        var source = HwndSource.FromHwnd(new WindowInteropHelper(ParentHwnd).Handle);
                        if (source == null)
                        {
                            return;
                        }

                        // The parent's size and position are already in the same units as
                        // WWidth and WHeight, so the box is centered on them directly.
                        var parentSize = new Point(ParentHwnd.Width, ParentHwnd.Height);
                        var parentPosition = new Point(ParentHwnd.Left, ParentHwnd.Top);

                        WLeft = parentPosition.X + ((parentSize.X - WWidth) / 2);
                        WTop = parentPosition.Y + ((parentSize.Y - WHeight) / 2);
                    }
                    catch (Exception)
                    {
                        WTop = (SystemParameters.WorkArea.Height - WHeight) / 2;
                        WLeft = (SystemParameters.WorkArea.Width - WWidth) / 2;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets Title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets this.Message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets result of mesage box shown to user.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        /// <summary>
        /// Gets or sets MessageBoxButton.
        /// </summary>
        public MessageBoxButton MbButton { get; set; }

        /// <summary>
        /// Gets a value indicating whether show OK button or not.
        /// </summary>
        public Visibility OKVisibility
        {
            get
            {
                if (MbButton == MessageBoxButton.OK)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets a value indicating whether show Yes button or not.
        /// </summary>
        public Visibility YesVisibility
        {
            get
            {
                if (MbButton == MessageBoxButton.YesNo)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets Window Left.
        /// </summary>
        public double WLeft { get; set; }

        /// <summary>
        /// Gets or sets Window Top.
        /// </summary>
        public double WTop { get; set; }

        /// <summary>
        /// Gets or sets Window Width.
        /// </summary>
        public double WWidth
        {
            get
            {
                if (WindowType == MessageBoxType.Question)
                {
                    return 650;
                }

                // A long error message is over 300 characters. It gets a 500-wide box, while
                // Question and Information boxes get 650.
                if (WindowType == MessageBoxType.Error && !string.IsNullOrWhiteSpace(Message) && Message.Length > 300)
                {
                    return 500;
                }

                if (WindowType == MessageBoxType.Information)
                {
                    return 650;
                }

                return 420;
            }

            // The setter does nothing. The size always comes from the getter, so a binding can
            // write the value without effect.
            set
            {
            }
        }

        /// <summary>
        /// Gets or sets Window minimum Height.
        /// </summary>
        public double WMinHeight
        {
            get
            {
                if (WindowType == MessageBoxType.Information)
                {
                    return 180;
                }

                if (WindowType == MessageBoxType.Error && !string.IsNullOrWhiteSpace(Message) && Message.Length > 300)
                {
                    return 300;
                }

                return 110;
            }

            set
            {
            }
        }

        /// <summary>
        /// Gets or sets Window Height.
        /// </summary>
        public double WHeight
        {
            get
            {
                if (WindowType == MessageBoxType.Information)
                {
                    return 300;
                }

                if (WindowType == MessageBoxType.Error && !string.IsNullOrWhiteSpace(Message) && Message.Length > 300)
                {
                    return 350;
                }

                return 230;
            }

            set
            {
            }
        }

        /// <summary>
        /// Gets MessageBox Brush.
        /// </summary>
        public Brush MbBrush
        {
            get
            {
                if (WindowType == MessageBoxType.Question)
                {
                    return new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
                }

                if (WindowType == MessageBoxType.Information)
                {
                    return new SolidColorBrush(Color.FromArgb(255, 0, 176, 240));
                }

                // Any type other than Question, Information or the enum default is drawn in red.
                // The default value is drawn in green.
                if (WindowType != default(MessageBoxType))
                {
                    return new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
                }

                return new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Invoked when the user has clicked a button.
        /// </summary>
        /// <param name="result">Action result.</param>
        private void OnButton(MessageBoxResult result)
        {
            Result = result;
            // Setting DialogResult ends ShowDialog. Result must be assigned first so the caller
            // can read it once ShowDialog returns.
            Hwnd.DialogResult = true;
            Hwnd.Close();
        }

        /// <summary>
        /// Gets OKCommand.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    OnButton(MessageBoxResult.OK);
                });
            }
        }

        /// <summary>
        /// Gets YesCommand.
        /// </summary>
        public ICommand YesCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    OnButton(MessageBoxResult.Yes);
                });
            }
        }

        /// <summary>
        /// Gets NoCommand.
        /// </summary>
        public ICommand NoCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    OnButton(MessageBoxResult.No);
                });
            }
        }
        #endregion Commands

        /// <summary>
        /// Show Message Box.
        /// </summary>
        /// <param name="parent">Parent Window.</param>
        /// <param name="title">Caption.</param>
        /// <param name="message">Message.</param>
        /// <param name="checkState">Checkbox state.</param>
        /// <returns>Result of messagebox.</returns>
        public static MessageBoxResult ShowCheckedInformation(Window parent, string title, string message, out bool checkState)
        {
            checkState = false;
            // Cancel is returned if the dialog fails or closes without a button press, because
            // Result then keeps its default.
            MessageBoxResult ret = MessageBoxResult.Cancel;
            // The blur on the parent stays in place until the using block ends, after the dialog
            // closes and the parent is brought back.
            using (var p = new ParentBlurer(parent))
            {
                try
                {
                    var dlg = new FlatMessageBox
                    {
                        Owner = parent
                    };

                    var model = new FlatMessageBoxViewModel
                    {
                        Hwnd = dlg,
                        WindowType = MessageBoxType.Information,
                        ParentHwnd = parent,
                        Title = title,
                        Message = message,
                        ShowCheckbox = true,
                        MbButton = MessageBoxButton.OK,
                    };

                    // This sets WindowType again, after ParentHwnd and Message are set, so the
                    // size and position are recomputed against the parent.
                    model.WindowType = MessageBoxType.Information;

                    dlg.DataContext = model;

                    dlg.ShowDialog();
                    ret = model.Result;
                    checkState = model.IsChecked;

                    if (parent != null)
                    {
                        parent.Show();
                        parent.Focus();
                        parent.Activate();
                        // Setting Topmost on and then off brings the parent to the front without
                        // leaving it always on top.
                        parent.Topmost = true;
                        parent.Topmost = false;
                    }
                }
                catch (Exception ex)
                {
                    // Any error shows its message in a plain box, and Cancel is returned.
                    MessageBox.Show(ex.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Show Message Box.
        /// </summary>
        /// <param name="parent">Parent Window.</param>
        /// <param name="title">Caption.</param>
        /// <param name="message">Message.</param>
        /// <param name="checkState">Checkbox state.</param>
        /// <returns>Result of messagebox.</returns>
        public static MessageBoxResult ShowQuestionChecked(Window parent, string title, string message, out bool checkState)
        {
            checkState = false;
            MessageBoxResult ret = MessageBoxResult.Cancel;
            using (var p = new ParentBlurer(parent))
            {
                try
                {
                    var dlg = new FlatMessageBox
                    {
                        Owner = parent
                    };

                    var model = new FlatMessageBoxViewModel
                    {
                        Hwnd = dlg,
                        WindowType = MessageBoxType.Question,
                        ParentHwnd = parent,
                        Title = title,
                        Message = message,
                        ShowCheckbox = true,
                        MbButton = MessageBoxButton.YesNo,
                    };

                    model.WindowType = MessageBoxType.Question;

                    dlg.DataContext = model;

                    dlg.ShowDialog();
                    ret = model.Result;
                    checkState = model.IsChecked;

                    if (parent != null)
                    {
                        parent.Show();
                        parent.Focus();
                        parent.Activate();
                        parent.Topmost = true;
                        parent.Topmost = false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Show Message Box.
        /// </summary>
        /// <param name="parent">Parent Window.</param>
        /// <param name="title">Caption.</param>
        /// <param name="message">Message.</param>
        /// <returns>Result of messagebox.</returns>
        public static MessageBoxResult ShowQuestion(Window parent, string title, string message)
        {
            MessageBoxResult ret = MessageBoxResult.Cancel;
            using (var p = new ParentBlurer(parent))
            {
                try
                {
                    var dlg = new FlatMessageBox
                    {
                        Owner = parent
                    };

                    var model = new FlatMessageBoxViewModel
                    {
                        Hwnd = dlg,
                        WindowType = MessageBoxType.Question,
                        ParentHwnd = parent,
                        Title = title,
                        Message = message,
                        ShowCheckbox = false,
                        MbButton = MessageBoxButton.YesNo,
                    };

                    model.WindowType = MessageBoxType.Question;

                    dlg.DataContext = model;

                    dlg.ShowDialog();
                    ret = model.Result;

                    if (parent != null)
                    {
                        parent.Show();
                        parent.Focus();
                        parent.Activate();
                        parent.Topmost = true;
                        parent.Topmost = false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Show Warning Box.
        /// </summary>
        /// <param name="parent">Parent Window.</param>
        /// <param name="windowType">MB Type.</param>
        /// <param name="title">title.</param>
        /// <param name="message">Message.</param>
        /// <param name="checkState">Checkbox state.</param>
        /// <returns>Result.</returns>
        public static MessageBoxResult ShowChecked(Window parent, MessageBoxType windowType, string title, string message, out bool checkState)
        {
            checkState = false;
            MessageBoxResult ret = MessageBoxResult.Cancel;
            using (var p = new ParentBlurer(parent))
            {
                try
                {
                    var dlg = new FlatMessageBox
                    {
                        Owner = parent
                    };

                    var model = new FlatMessageBoxViewModel
                    {
                        Hwnd = dlg,
                        WindowType = windowType,
                        ParentHwnd = parent,
                        Title = title,
                        Message = message,
                        ShowCheckbox = true,
                        MbButton = MessageBoxButton.OK,
                    };

                    model.WindowType = windowType;

                    dlg.DataContext = model;

                    dlg.ShowDialog();
                    ret = model.Result;
                    checkState = model.IsChecked;

                    if (parent != null)
                    {
                        parent.Show();
                        parent.Focus();
                        parent.Activate();
                        parent.Topmost = true;
                        parent.Topmost = false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Show Warning Box.
        /// </summary>
        /// <param name="parent">Parent Window.</param>
        /// <param name="windowType">MB Type.</param>
        /// <param name="title">title.</param>
        /// <param name="message">Message.</param>
        /// <returns>Result of messagebox.</returns>
        public static MessageBoxResult Show(Window parent, MessageBoxType windowType, string title, string message)
        {
            MessageBoxResult ret = MessageBoxResult.Cancel;
            using (var p = new ParentBlurer(parent))
            {
                try
                {
                    var dlg = new FlatMessageBox
                    {
                        Owner = parent
                    };

                    var model = new FlatMessageBoxViewModel
                    {
                        Hwnd = dlg,
                        ParentHwnd = parent,
                        WindowType = windowType,
                        Title = title,
                        Message = message,
                        ShowCheckbox = false,
                        MbButton = MessageBoxButton.OK,
                    };

                    model.WindowType = windowType;

                    dlg.DataContext = model;

                    dlg.ShowDialog();
                    ret = model.Result;
                    if (parent != null)
                    {
                        parent.Show();
                        parent.Focus();
                        parent.Activate();
                        parent.Topmost = true;
                        parent.Topmost = false;
                    }
                }
                catch (Exception)
                {
                }
            }

            return ret;
        }
    }
}

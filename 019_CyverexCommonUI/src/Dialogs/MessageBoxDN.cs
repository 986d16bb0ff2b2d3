using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// Interaction logic for MessageBoxDN.xaml
    /// </summary>
    public partial class MessageBoxDN : Window
    {
        public MessageBoxDN()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// View model of the classic message box.
    /// </summary>
    public class MessageBoxDNViewModel : VMBase
    {
        /// <summary>
        /// Gets or sets this.Caption.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets Image.
        /// </summary>
        MessageBoxImage MbImage { get; set; }

        /// <summary>
        /// Gets Image.
        /// </summary>
        public ImageSource Img
        {
            get
            {
                // Every image other than Question is shown with the Information icon.
                if (MbImage == MessageBoxImage.Question)
                {
                    return Utils.ToImageSource(System.Drawing.SystemIcons.Question);
                }
                return Utils.ToImageSource(System.Drawing.SystemIcons.Information);
            }
        }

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
        /// Gets or sets MessageBoxButton.
        /// </summary>
        MessageBoxButton MbButton { get; set; }

        /// <summary>
        /// Gets or sets this.Message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets View handler.
        /// </summary>
        Window Hwnd { get; set; }

        /// <summary>
        /// Gets OKCommand.
        /// </summary>
        public System.Windows.Input.ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.Result = MessageBoxResult.OK;
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                });
            }
        }

        /// <summary>
        /// Gets YesCommand.
        /// </summary>
        public System.Windows.Input.ICommand YesCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.Result = MessageBoxResult.Yes;
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                });
            }
        }

        /// <summary>
        /// Gets NoCommand.
        /// </summary>
        public System.Windows.Input.ICommand NoCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.Result = MessageBoxResult.No;
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether ischecked state.
        /// </summary>
        public bool IsChecked { get; set; }

        /// <summary>
        /// Gets or sets result.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        #region Sta
        /// <summary>
        /// Show Flat Message Box.
        /// </summary>
        /// <param name="parent">Parent Window.</param>
        /// <param name="caption">Name of mesage box.</param>
        /// <param name="message">Message displayed by user.</param>
        /// <param name="button">Button to display.</param>
        /// <param name="icon">Icon.</param>
        /// <param name="checkState">Checkbox state.</param>
        /// <returns>result.</returns>
        public static MessageBoxResult Show(
                                            Window parent,
                                            string caption,
                                            string message,
                                            MessageBoxButton button,
                                            MessageBoxImage icon,
                                            out bool checkState)
        {
            // With no parent, the application's main window becomes the owner.
            Window workingParent = parent ?? Application.Current.MainWindow;
            var vm = new MessageBoxDNViewModel
            {
                Caption = caption,
                Message = message,
                MbButton = button,
                MbImage = icon,
            };
            checkState = false;
            vm.Hwnd = new MessageBoxDN();
            vm.Hwnd.DataContext = vm;
            vm.Hwnd.Owner = workingParent;
            // No is the default, so if the window closes without a button press and ShowDialog
            // still returns a value, the result is No.
            vm.Result = MessageBoxResult.No;
            // ShowDialog returns a value whenever the window closes, so None is returned only if
            // it returns null.
            if (vm.Hwnd.ShowDialog().HasValue)
            {
                checkState = vm.IsChecked;
                return vm.Result;
            }

            return MessageBoxResult.None;
        }

        #endregion
    }

    public static class Utils
    {
        public static ImageSource ToImageSource(this System.Drawing.Icon icon)
        {
            // The WPF image is built from the native icon handle at its own full size.
            var img = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            return img;
        }
    }
}

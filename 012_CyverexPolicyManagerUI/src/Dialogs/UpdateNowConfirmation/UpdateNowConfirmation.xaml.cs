/*
 * Backs a confirmation window: OkCommand sets DialogResult to true and closes the window.
 * CloseCommand closes without setting DialogResult, so ShowDialog returns false. Hwnd must be set
 * before either command runs.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.UpdateNowConfirmation
{
    using Cyverex.CommonUI;
    using System.Windows;

    public class UpdateNowConfirmationViewModel
    {
        public Window Hwnd { get; set; }
        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => true);
            }
        }
        public System.Windows.Input.ICommand CloseCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.Close();
                }, () => true);
            }
        }
    }
}

/*
 * Builds and shows a modal error dialog and supplies its size, position, accent colour and button
 * commands. The static Show method creates the window, attaches a new instance as its data
 * context, blocks until the window closes, and then brings the owner window back to the front.
 * Assigning WindowType is what computes WLeft and WTop, so ParentHwnd must already be set when
 * that assignment runs. The size properties are computed from WindowType and Message each time
 * they are read.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    internal sealed class M365AccountErrorViewModel
    {
        /// <summary>
        /// Read by the WindowType setter and IsTopMost, so it must be assigned before WindowType.
        /// Null means the dialog is placed against the screen work area instead of the parent.
        /// </summary>
        public Window ParentHwnd { get; set; } = null;
        public Window Hwnd { get; set; } = null;

        // MessageBox properties
        public bool IsTopMost => ParentHwnd == null ? true : false;
        public string Title { get; set; }
        public string Message { get; set; }
        public MessageBoxResult Result { get; set; }

        private MessageBoxType _windowType;
        /// <summary>
        /// The setter also positions the window, using WWidth and WHeight as they are at that
        /// moment. In Show, Message is assigned after WindowType, so an Error dialog is placed
        /// using the default 450 by 250 size even when its message is longer than 300 characters.
        /// </summary>
        public MessageBoxType WindowType
        {
            get => _windowType;
            set
            {
                _windowType = value;

                if (ParentHwnd == null)
                {
                    WTop = (SystemParameters.WorkArea.Height - WHeight) / 2 - WHeight;
                    WLeft = (SystemParameters.WorkArea.Width - WWidth) / 2 + WWidth;
                    return;
                }

                try
                {
                    // Returns null when the parent has no window handle source yet; WLeft and WTop
                    // then keep their earlier values.
                    var source = HwndSource.FromHwnd(new WindowInteropHelper(ParentHwnd).Handle);

                    if (source == null) return;

                    var m = source.CompositionTarget.TransformFromDevice;

                    var pWidth = m.Transform(new Point(ParentHwnd.Width, ParentHwnd.Height));

                    var pTopLeft = m.Transform(new Point(ParentHwnd.Left, ParentHwnd.Top));

                    // This centres the dialog on the parent. For example, with an identity
                    // transform, a parent at 100,50 sized 1000 by 800, and a 450 by 250 dialog:
                    // WLeft is 100 + (1000 - 450) / 2 = 375, and WTop is 50 + (800 - 250) / 2 =
                    // 325.
                    WLeft = pTopLeft.X + (pWidth.X - WWidth) / 2D;
                    WTop = pTopLeft.Y + (pWidth.Y - WHeight) / 2D;
                }
                catch (Exception)
                {
                    WTop = (SystemParameters.WorkArea.Height - WHeight) / 2D - WHeight;
                    WLeft = (SystemParameters.WorkArea.Width - WWidth) / 2D + WWidth;
                }
            }
        }
        public double WLeft { get; set; }
        public double WTop { get; set; }
        /// <summary>
        /// The setter discards assignments, so the width always comes from the switch. A long Error
        /// message only counts here when it is longer than 300 characters and not blank.
        /// </summary>
        public double WWidth
        {
            get => WindowType switch
            {
                MessageBoxType.Warning => 480,
                MessageBoxType.Error when !string.IsNullOrWhiteSpace(Message) && Message.Length > 300 => 500,
                MessageBoxType.Information      => 650,
                _                      => 450
            };
            set { }
        }
        public double WMinHeight
        {
            get => WindowType switch
            {
                MessageBoxType.Information      => 180,
                MessageBoxType.Error when !string.IsNullOrWhiteSpace(Message) && Message.Length > 300 => 400,
                _                      => 250
            };
            set { }
        }
        public double WHeight
        {
            get => WindowType switch
            {
                MessageBoxType.Information      => 300,
                MessageBoxType.Error when !string.IsNullOrWhiteSpace(Message) && Message.Length > 300 => 400,
                _                      => 250
            };
            set { }
        }
        /// <summary>
        /// A new brush is created on each read. Error and any type not listed fall to red.
        /// </summary>
        public Brush MbBrush => WindowType switch
        {
            MessageBoxType.Warning   => new SolidColorBrush(Color.FromArgb(255, 255, 255, 0)),
            MessageBoxType.Information        => new SolidColorBrush(Color.FromArgb(255, 0, 176, 240)),
            MessageBoxType.Success => new SolidColorBrush(Color.FromArgb(255, 0, 176, 80)),
            _                        => new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
        };

        /// <summary>
        /// Setting DialogResult is only valid for a window opened with ShowDialog. It ends the
        /// modal loop in Show, and Result carries the choice back to the caller.
        /// </summary>
        private void OnButton(MessageBoxResult result)
        {
            Result = result;
            Hwnd.DialogResult = true;
            Hwnd.Close();
        }

        // Commands
        public ICommand OKCommand => new RCommand(() => 
        {
            OnButton(MessageBoxResult.OK); 
        });

        public ICommand OpenAdminPortalCommand => new RCommand(() =>
        {
            // Starts the fixed web address through the shell, which opens the default browser.
            Process.Start("https://portal.azure.com/#view/Microsoft_AAD_ConditionalAccess/ConditionalAccessBlade/~/Policies");
        });

        public ICommand OpenHelpCenterCommand => new RCommand(() =>
        {
            Process.Start("https://support.example/hc/en-us/articles/360039211412");
        });

        public static void Show(Window parent, string title, string text)
        {
            // Disposed when Show returns, including on the exception path, so the parent's blur is
            // removed either way.
            using var parentBlurer = new ParentBlurer(parent);

            try
            {
                var dlg = new M365AccountError { Owner = parent };

                // Add the view model to the window
                var vm = new M365AccountErrorViewModel
                {
                    Hwnd = dlg,
                    ParentHwnd = parent,
                    WindowType = MessageBoxType.Error,
                    Title = title,
                    Message = text
                };

                dlg.DataContext = vm;
                dlg.ShowDialog();

                if (parent != null)
                {
                    parent.Show();
                    parent.Focus();
                    parent.Activate();

                    // Switching Topmost on and then off raises the parent above other windows
                    // without leaving it pinned on top.
                    parent.Topmost = true;
                    parent.Topmost = false;
                }
            }
            catch (Exception)
            {
                // Any failure while creating or showing the dialog is swallowed, so the caller
                // gets no signal.
                return;
            }
        }
    }
}

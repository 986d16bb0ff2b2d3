/*
 * Drives a message-style dialog that reports the result of a license cache update and can open a
 * report file. Setting WindowType fixes the dialog's position once, from the parent window or the
 * screen work area. The size and color properties are recomputed from WindowType and Message every
 * time they are read. The static Show method wires the dialog, view model and parent together in
 * the order the setter needs, shows it modally, then brings the parent back to the front.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.Dialogs.LicenseCacheUpdateResult
{

    public sealed class LicenseCacheUpdateResultDlgViewModel : VMBase
    {
        /// <summary>
        /// ParentHwnd decides placement, and while it is null IsTopMost is true so the parentless
        /// dialog stays above other windows.
        /// </summary>
        public Window ParentHwnd { get; set; } = null;
        public Window Hwnd { get; set; } = null;
        public bool IsTopMost
        {
            get
            {
                return ParentHwnd == null ? true : false;
            }
        }
        public string Title { get; set; }
        public string Message { get; set; }
        public MessageBoxResult Result { get; set; }
        MessageBoxType _windowType;
        /// <summary>
        /// Its setter also computes WLeft and WTop, so ParentHwnd (and Message, which changes the
        /// size) must be set before WindowType; later changes do not move the window.
        /// </summary>
        public MessageBoxType WindowType
        {
            get
            {
                return this._windowType;
            }
            set
            {
                this._windowType = value;
                //set window position
                if (ParentHwnd == null)
                {
                    // With no parent the formula gives, for a 1040 by 1920 work area and the
                    // Information size 650 by 300: top (1040 - 300) / 2 - 300 = 70 and left (1920
                    // - 650) / 2 + 650 = 1285.
                    WTop = (SystemParameters.WorkArea.Height - WHeight) / 2 - WHeight;
                    WLeft = (SystemParameters.WorkArea.Width - WWidth) / 2 + WWidth;
                }
                else
                {
                    try
                    {
                        System.Windows.Interop.WindowInteropHelper wndInteropHelper = new System.Windows.Interop.WindowInteropHelper(ParentHwnd);
                        System.Windows.Interop.HwndSource src = System.Windows.Interop.HwndSource.FromHwnd(wndInteropHelper.Handle);
                        // Without an HwndSource no position is set, so WLeft and WTop keep their
                        // earlier values (zero if never set).
                        if (src == null)
                            return;

                        // The parent's Width, Height, Left and Top are passed through
                        // TransformFromDevice, which converts device pixels to device-independent
                        // units; at 96 DPI it leaves them unchanged.
                        System.Windows.Media.Matrix m = src.CompositionTarget.TransformFromDevice;

                        System.Windows.Point wa = m.Transform(new System.Windows.Point(ParentHwnd.Width, ParentHwnd.Height));
                        System.Windows.Point cl = m.Transform(new System.Windows.Point(ParentHwnd.Left, ParentHwnd.Top));

                        // Centers the dialog on the parent, e.g. a parent at left 100 and 1000
                        // wide with a 650-wide dialog gives 100 + (1000 - 650) / 2 = 275.
                        WLeft = cl.X + (wa.X - WWidth) / 2;
                        WTop = cl.Y + (wa.Y - WHeight) / 2;
                    }
                    catch (Exception)
                    {
                        // Any failure while reading the parent falls back to the same work-area
                        // placement used when there is no parent.
                        WTop = (SystemParameters.WorkArea.Height - WHeight) / 2 - WHeight;
                        WLeft = (SystemParameters.WorkArea.Width - WWidth) / 2 + WWidth;
                    }

                }
            }
        }

        public double WLeft { get; set; }

        public double WTop { get; set; }

        /// <summary>
        /// WWidth, WMinHeight and WHeight are computed from WindowType and the length of Message,
        /// and their empty setters ignore writes from bindings. Information gives 650 wide, 300
        /// high, 180 minimum. Warning gives 480 wide. An Error with a message over 300 characters
        /// gives 500, 350 and 300. Otherwise the values are 420, 230 and 110.
        /// </summary>
        public double WWidth
        {
            get
            {
                if (WindowType == MessageBoxType.Warning)
                    return 480;
                if (WindowType == MessageBoxType.Error && !string.IsNullOrWhiteSpace(Message) && Message.Length > 300)
                    return 500;
                if (WindowType == MessageBoxType.Information)
                    return 650;
                return 420;
            }
            set
            {
            }
        }
        public double WMinHeight
        {
            get
            {
                if (WindowType == MessageBoxType.Information)
                    return 180;
                if (WindowType == MessageBoxType.Error && !string.IsNullOrWhiteSpace(Message) && Message.Length > 300)
                    return 300;
                return 110;
            }
            set
            {
            }
        }
        public double WHeight
        {
            get
            {
                if (WindowType == MessageBoxType.Information)
                    return 300;
                if (WindowType == MessageBoxType.Error && !string.IsNullOrWhiteSpace(Message) && Message.Length > 300)
                    return 350;
                return 230;
            }
            set
            {
            }
        }

        /// <summary>
        /// Returns a new opaque brush per read; any type without a match, including Error, falls
        /// through to pure red.
        /// </summary>
        public System.Windows.Media.Brush MbBrush
        {
            get
            {
                if (WindowType == MessageBoxType.Warning)
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xff, 0xff, 0x00));
                if (WindowType == MessageBoxType.Information)
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x00, 0xB0, 0xF0));
                if (WindowType == MessageBoxType.Information)
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x00, 0xB0, 0x50));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xFF, 0x00, 0x00));
            }
        }

        /// <summary>
        /// Every button closes with DialogResult true, so callers tell the buttons apart only
        /// through Result.
        /// </summary>
        private void OnButton(MessageBoxResult result)
        {
            this.Result = result;
            this.Hwnd.DialogResult = true;
            this.Hwnd.Close();
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() => OnButton(MessageBoxResult.OK));
            }
        }

        /// <summary>
        /// Passes the report path to Process.Start; a blank or missing path does nothing.
        /// </summary>
        public ICommand OpenReportCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (!string.IsNullOrWhiteSpace(ReportFile))
                        Process.Start(ReportFile);
                });
            }
        }

        public string ReportFile { get; private set; }

        /// <summary>
        /// Wires the dialog and its view model, then shows it modally. Any exception while showing
        /// is caught and dropped, while the finally block still disposes the ParentBlurer created
        /// for the parent. Title and report path are passed in, and Message is never set, so the
        /// size rules based on message length do not apply here.
        /// </summary>
        public static void Show(Window parent, string title, string reportFile)
        {
            ParentBlurer blur = new ParentBlurer(parent);
            try
            {
                LicenseCacheUpdateResultDlg dlg = new LicenseCacheUpdateResultDlg();
                dlg.Owner = parent;
                LicenseCacheUpdateResultDlgViewModel vm = new LicenseCacheUpdateResultDlgViewModel();
                vm.Hwnd = dlg;
                vm.ParentHwnd = parent;
                vm.WindowType = MessageBoxType.Information;
                vm.Title = title;
                vm.ReportFile = reportFile;
                dlg.DataContext = vm;
                dlg.ShowDialog();

                if (parent != null)
                {
                    parent.Show();
                    parent.Focus();
                    parent.Activate();
                    // Switching Topmost on and then off raises the parent above other windows
                    // without leaving it pinned on top.
                    parent.Topmost = true;  // important
                    parent.Topmost = false; // important
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                blur.Dispose();
            }
        }


    }
}

/*
 * Holds a time value for a window, raising a change notification named Time each time it is
 * assigned, next to the owning Window in Hwnd.
 */
using System;
using System.Windows;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class HourAndMinuteViewModel : VMBase
    {
        public Window Hwnd
        {
            get;
            set;
        }

        private DateTime _time;
        public DateTime Time
        {
            get => _time;
            set
            {
                _time = value; Notify("Time");
            }
        }
    }
}

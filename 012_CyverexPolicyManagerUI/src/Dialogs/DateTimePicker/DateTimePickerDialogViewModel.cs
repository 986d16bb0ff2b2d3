using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI.LDAPBrowser;
using System;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.DateTimePicker
{
	/// <summary>
	/// DateTimePickerDialogViewModel
	/// </summary>
	internal sealed class DateTimePickerDialogViewModel : VMBase
	{
		private DateTime _time;
		private DateTime _date;

		/// <summary>
		/// Window Handle
		/// </summary>
		public Window Hwnd { get; set; }

		/// <summary>
		/// Time property
		/// </summary>
		public DateTime Time
		{
			get { return _time; }
			set { _time = value; Notify("Time"); }
		}

		/// <summary>
		/// Date property
		/// </summary>
		public DateTime Date
		{
			get { return _date; }
			set { _date = value; Notify("Date"); }
		}

		/// <summary>
		/// OK command
		/// </summary>
		public ICommand SaveCommand
		{
			get
			{
				return new RCommand(() =>
				{
					// Date and Time are kept separately; the caller combines them after a true
					// result.
					Hwnd.DialogResult = true;
					Hwnd.Close();

				}, (obj) => true);
			}
		}

		/// <summary>
		/// Cancel command
		/// </summary>
		public ICommand CloseCommand
		{
			get
			{
				return new RCommand(() =>
				{
					// No DialogResult is set, so ShowDialog returns false.
					Hwnd.Close();

				}, (obj) => true);
			}
		}
	}
}

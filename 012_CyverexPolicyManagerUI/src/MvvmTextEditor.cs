/*
 * Lets the editor's text be bound through the DocumentText dependency property and writes each
 * edit back to the data context.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Cyverex.PolicyManagerUI.View;
using ICSharpCode.AvalonEdit;

namespace Cyverex.PolicyManagerUI
{
	public class MvvmTextEditor : TextEditor, INotifyPropertyChanged
	{
		/// <summary>
		/// The change callback routes a newly bound value through the DocumentText setter, which
		/// maps null to an empty string.
		/// </summary>
		public static DependencyProperty DocumentTextProperty = DependencyProperty.Register
		(
			"DocumentText",
			typeof(string),
			typeof(MvvmTextEditor),
			new PropertyMetadata
			(
				(obj, args) =>
				{
					var target = (MvvmTextEditor)obj;
					target.DocumentText = (string)args.NewValue;
				}
			)
		);

		public string DocumentText
		{
			get => Text;

			set
			{
				Text = value ?? "";
				RaisePropertyChanged("DocumentText");
			}
		}

		/// <summary>
		/// Edits reach TextDoc on the data context when it is an ExtensionItem or VMMultiLine, not
		/// through the DocumentText binding.
		/// </summary>
		protected override void OnTextChanged(EventArgs e)
		{
			if (DataContext is ExtensionItem editItem)
			{
				editItem.TextDoc = Text;
			}
			if (DataContext is VMMultiLine multiedit)
			{
				multiedit.TextDoc = Text;
			}
			base.OnTextChanged(e);
		}

		#region INotifyPropertyChangedInterface

		public event PropertyChangedEventHandler PropertyChanged;
		public void RaisePropertyChanged(string info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		#endregion


	}
}

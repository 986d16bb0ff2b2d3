/*
 * Exposes two string dependency properties on a user control. The constructor binds them by path
 * to properties of whatever object is the inherited DataContext. The selected-items XML flows both
 * ways, and the configuration XML is read once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
	/// <summary>
	/// Interaction logic for CheckTreeParamControl.xaml
	/// </summary>
	public partial class CheckTreeParamControl : UserControl
	{
		/// <summary>
		/// Binding paths resolved against the DataContext; they name view-model properties, so the
		/// second one differs from the ConfigXml dependency property it feeds.
		/// </summary>
		private const string NameOfScaledPropertyInVm = "SelectedItemsXml";
		private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";
		public static readonly DependencyProperty SelectedItemsXmlProperty =
			DependencyProperty.Register("SelectedItemsXml", typeof(string), typeof(CheckTreeParamControl), new PropertyMetadata(OnResultXmlValueChanged));

		public string SelectedItemsXml
		{
			get { return (string)GetValue(SelectedItemsXmlProperty); }
			set { SetValue(SelectedItemsXmlProperty, value); }
		}


		private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{

			

		}

		public static readonly DependencyProperty ConfigXmlProperty =
			DependencyProperty.Register("ConfigXml", typeof(string), typeof(CheckTreeParamControl), new PropertyMetadata(OnConfigXmlValueChanged));

		public string ConfigXml
		{
			get { return (string)GetValue(ConfigXmlProperty); }
			set { SetValue(ConfigXmlProperty, value); }
		}


		private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{



		}

		public CheckTreeParamControl()
		{
			InitializeComponent();
			// No Source is given, so the path resolves against the DataContext. TwoWay lets the
			// control's value be pushed back into the view model's SelectedItemsXml.
			Binding bn = new Binding(NameOfScaledPropertyInVm) { Mode = BindingMode.TwoWay };
			SetBinding(SelectedItemsXmlProperty, bn);

			// OneTime copies ConfigurationXml into ConfigXml once, when the DataContext first
			// supplies a value; later changes in the view model do not reach the control.
			bn = new Binding(NameOfConfigurationPropertyInVm) { Mode = BindingMode.OneTime };
			SetBinding(ConfigXmlProperty, bn);

		}



		private void TreeView_Collapsed(object sender, RoutedEventArgs e)
		{

		}
	}
}

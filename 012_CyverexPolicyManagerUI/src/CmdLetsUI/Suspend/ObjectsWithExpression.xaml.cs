/*
 * A WPF user control exposes two string dependency properties and, in its constructor, binds them
 * to its data context: the selected-items XML in both directions and the configuration XML once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;


namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
	public partial class ObjectsWithExpression : UserControl
	{
		/// <summary>
		/// This one constant is both the registered dependency property name and the data-context
		/// path, so renaming it changes both.
		/// </summary>
		private const string NameOfScaledPropertyInVm = "SelectedItemsXml";
		private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";


		#region settings

		public string SelectedItemsXml
		{
			get => (string) GetValue(SelectedItemsXmlProperty);
			set => SetValue(SelectedItemsXmlProperty, value);
		}

		public static readonly DependencyProperty SelectedItemsXmlProperty =
			DependencyProperty.Register(NameOfScaledPropertyInVm, typeof(string), typeof(ObjectsWithExpression),
				new PropertyMetadata(OnResultXmlValueChanged));

		private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			//not implemented
		}

		public string ConfigXml
		{
			get => (string) GetValue(ConfigXmlProperty);
			set => SetValue(ConfigXmlProperty, value);
		}

		public static readonly DependencyProperty ConfigXmlProperty =
			DependencyProperty.Register("ConfigXml", typeof(string), typeof(ObjectsWithExpression),
				new PropertyMetadata(OnConfigXmlValueChanged));

		private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			//not implemented
		}

		#endregion

		public ObjectsWithExpression()
		{
			InitializeComponent();
			// Two-way, so values set on the control flow back to the data context's property.
			var binding = new Binding(NameOfScaledPropertyInVm) { Mode = BindingMode.TwoWay };
			SetBinding(SelectedItemsXmlProperty, binding);
			// One-time reads the configuration when the binding resolves and does not follow later
			// changes to that property.
			binding = new Binding(NameOfConfigurationPropertyInVm) { Mode = BindingMode.OneTime };
			SetBinding(ConfigXmlProperty, binding);
		}
	}
}

/*
 * Double-clicking a licenses grid opens details for the selected license, and
 * LicenseExtensionInfoEx turns a license extension record into display values. The click handler
 * climbs the visual tree from the clicked element to the enclosing DataGrid. If that grid's
 * DataContext is a LicensesItem with a selected row, the handler runs its LicenseDetails command.
 * The wrapper passes most fields through unchanged and derives the status text, colour and expiry
 * text from the wrapped record.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.View
{
	public class StringWrapper
	{
		public string Value { get; set; }
	}
	/// <summary>
	/// Interaction logic for LicensesView.xaml
	/// </summary>
	public partial class LicensesView : UserControl
	{
		public LicensesView()
		{
			InitializeComponent();
		}
		private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			var d = (DependencyObject)e.OriginalSource;

			// The walk stops at the first DataGrid ancestor or at the root; a click outside any
			// grid ends with d null and does nothing.
			while (d != null && !(d is DataGrid))
				d = VisualTreeHelper.GetParent(d);

			if (d != null && d is DataGrid && ((DataGrid)d).DataContext != null && ((DataGrid)d).DataContext is LicensesItem)
			{
				var dc = (LicensesItem)((DataGrid)d).DataContext;
				// A double-click with no selected row is ignored.
				if (dc != null && dc.SelectedItem!=null)
				{
					dc.LicenseDetails.Execute(null);
					return;
				}

			}
		}
	}
	public class LicenseExtensionInfoEx
	{
		private PolicyManager.Common.LicenseExtensionInfo _item;
		public PolicyManager.Common.LicenseExtensionInfo Base { get { return _item; } }
		public LicenseExtensionInfoEx(PolicyManager.Common.LicenseExtensionInfo item)
		{
			_item = item;
		}
		public bool Valid => _item.Valid;
		public System.Drawing.Brush ValidColor => _item.Valid ? System.Drawing.Brushes.Black : System.Drawing.Brushes.Red;
			

		public string LicenseType => _item.LicenseType;
			
		public string ExtName => _item.ExtName;
		/// <summary>
		/// Valid true shows "Active" and false shows "Expired".
		/// </summary>
		public string Status => Valid ? "Active" : "Expired";


		public string Details => _item.Details;

		public string ExtId => _item.ExtId;
		
		public bool FreeWareMode => _item.FreeWareMode;

		/// <summary>
		/// A "Perpetual" license shows an empty expiry, and other types show the stored value.
		/// </summary>
		public string Expired => _item.LicenseType == "Perpetual" ? "" : _item.Expired;
	}
}

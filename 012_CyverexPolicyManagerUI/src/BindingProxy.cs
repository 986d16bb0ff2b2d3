/*
 * Holds any object, null by default, in a Data dependency property on a Freezable.
 */
using System.Windows;

namespace Cyverex.PolicyManagerUI
{
	public class BindingProxy : Freezable
	{
		#region Overrides of Freezable

		/// <summary>
		/// Freezable requires this factory, and copies of the proxy start from the new instance it
		/// returns.
		/// </summary>
		protected override Freezable CreateInstanceCore()
		{
			return new BindingProxy();
		}

		#endregion

		public object Data
		{
			get { return GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}

		public static readonly DependencyProperty DataProperty =
			DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
	}
}

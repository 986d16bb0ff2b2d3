/*
 * Declares the code-behind for the categories user control, which only loads its markup, and a
 * plain pair of string properties for a category's type and value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for CategoriesControl.xaml
    /// </summary>
    public partial class CategoriesControl : UserControl
    {
        public CategoriesControl()
        {
            InitializeComponent();
        }
    }

    // -------------------------------------------------------------------
    public class CatereogyWrapper
    {
        public string CategoryType { get; set; }
        public string CategoryValue { get; set; }
    }
}

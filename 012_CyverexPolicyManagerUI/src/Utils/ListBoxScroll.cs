using System.Windows.Controls;


namespace Cyverex.PolicyManagerUI.Utils
{
    /// <summary>
    /// Custom ListBox that movec the scroll to the selected item
    /// </summary>
    public class ListBoxScroll : ListBox
    {
        public ListBoxScroll()
        {
            SelectionChanged += ListBoxScroll_SelectionChanged;
        }

        void ListBoxScroll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs on every selection change, including ones made from code, so the selected item
            // stays in view.
            ScrollIntoView(SelectedItem);
        }
    }
}

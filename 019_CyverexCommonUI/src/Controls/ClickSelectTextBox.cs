/*
 * A text box that selects all of its text when it gains keyboard focus or is double-clicked. The
 * first mouse click only moves focus into the box, so that selection is not replaced by a caret.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cyverex.CommonUI.Controls
{
    /// <summary>
    /// ClickSelectTextBox.
    /// </summary>
    public class ClickSelectTextBox : TextBox
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClickSelectTextBox"/> class.
        /// </summary>
        public ClickSelectTextBox()
        {
            // Registered with handledEventsToo set to true, so these handlers still run when the
            // base text box has already marked the event handled.
            this.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SelectivelyIgnoreMouseButton), true);
            this.AddHandler(GotKeyboardFocusEvent, new RoutedEventHandler(SelectAllText), true);
            this.AddHandler(MouseDoubleClickEvent, new RoutedEventHandler(SelectAllText), true);
        }

        private static void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            DependencyObject parent = e.OriginalSource as UIElement;
            while (parent != null && !(parent is TextBox))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent != null)
            {
                var textBox = (TextBox)parent;
                // Only the click that brings focus in is swallowed. Later clicks reach the text
                // box and place the caret normally.
                if (!textBox.IsKeyboardFocusWithin)
                {
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

        private static void SelectAllText(object sender, RoutedEventArgs e)
        {
            var textBox = e.OriginalSource as TextBox;
            textBox?.SelectAll();
        }
    }
}

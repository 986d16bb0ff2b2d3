using System.Windows.Controls;

namespace Cyverex.CommonUI
{
    /// <summary>
    /// The box the console's lists are searched from: a text box whose text the view filters its list by.
    /// </summary>
    public class SearchTextBox : TextBox
    {
    }
}

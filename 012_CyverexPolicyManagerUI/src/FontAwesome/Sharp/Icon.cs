/*
 * Displays an icon from the IconChar set through the generic IconBase.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FontAwesome.Sharp
{
    public class Icon : IconBase<IconBlock, IconChar>
    {
        public Icon(IconChar icon) : base(icon)
        {
        }
    }
}

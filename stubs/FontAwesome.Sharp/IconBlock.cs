// Stand-in for FontAwesome.Sharp (not served here): the icon text block and the markup extension base that the admin
// console's (012) Icon derives from. The block shows the icon's character in the font the host's resources give.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace FontAwesome.Sharp
{
    public abstract class IconBlockBase<TIcon> : TextBlock
        where TIcon : struct, IConvertible, IComparable, IFormattable
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(TIcon),
            typeof(IconBlockBase<TIcon>), new PropertyMetadata(default(TIcon), OnIconChanged));

        public TIcon Icon
        {
            get { return (TIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var block = (IconBlockBase<TIcon>)d;
            var code = ((TIcon)e.NewValue).ToInt32(CultureInfo.InvariantCulture);
            block.Text = code == 0 ? string.Empty : char.ConvertFromUtf32(code);
        }
    }

    public class IconBlock : IconBlockBase<IconChar>
    {
        /// <summary>
        /// Draws in the host application's regular Font Awesome font (resource "FontAwesome400", as the console names
        /// it) where there is one, else in the inherited font.
        /// </summary>
        public IconBlock()
        {
            if (Application.Current?.TryFindResource("FontAwesome400") is FontFamily font)
                FontFamily = font;
        }
    }

    public abstract class IconBase<TIconBlock, TIcon> : MarkupExtension
        where TIconBlock : IconBlockBase<TIcon>, new()
        where TIcon : struct, IConvertible, IComparable, IFormattable
    {
        protected readonly TIconBlock IconBlock;

        protected IconBase(TIcon icon)
        {
            IconBlock = new TIconBlock { Icon = icon };
        }

        public Brush Foreground
        {
            get { return IconBlock.Foreground; }
            set { IconBlock.Foreground = value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return IconBlock;
        }
    }
}

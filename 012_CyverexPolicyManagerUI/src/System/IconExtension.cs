/*
 * WPF markup extension that turns an application-relative resource path into a pack URI, decodes
 * the image at that URI and returns one of its bitmap frames, chosen by width.
 */
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace System
{
    public class IconExtension : MarkupExtension
    {
        //https://docs.microsoft.com/en-us/dotnet/desktop/wpf/app-development/pack-uris-in-wpf
        private string _source;
        public string Source
        {
            get => _source;
            // The getter returns the prefixed value, so ProvideValue can hand Source straight to
            // Uri.
            set => _source = "pack://application:,,," + value;
        }

        /// <summary>
        /// Compared with each frame's Width; left at 0, it normally falls through to the smallest
        /// frame.
        /// </summary>
        public int Size { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {

            var d = BitmapDecoder.Create(new Uri(Source), BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            // An exact width match wins, otherwise the smallest frame. Of several frames of the
            // same width, the first one is used.
            var frame = d.Frames.FirstOrDefault(f => f.Width == Size);
            if (frame == null)
                frame = d.Frames.OrderBy(f => f.Width).First();
            return frame;
        }

        /// <summary>
        /// Lets XAML pass the source path and size positionally.
        /// </summary>
        public IconExtension(string source, int size)
        {
            Source = source;
            Size = size;
        }

        public IconExtension()
        {
        }
    }
}

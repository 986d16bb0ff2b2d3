/*
 * Builds a small cache of ready-made WPF icon images, keyed by name and drawn from glyphs of icon
 * fonts held in the application resources. Init looks up the font families and fills the cache
 * with definitions. It then renders each definition into a frozen ImageSource: single glyphs go
 * through GetImageSrc and ToImageSource, and two-layer glyphs go through GetImageSrcDuo and
 * ToImageSourceDuo. Both paths locate the glyph with the Find extension, which treats an icon
 * enum's numeric value as a character code. Callers fetch the shared definitions through GetById,
 * which depends on Init having run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using FontAwesome.Sharp.Pro;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Two-layer icon: the inherited IconId and Color describe the first glyph, and IconDuoId and
    /// ColorDuo describe a second glyph painted over it at the same origin.
    /// </summary>
    public class DualIconDefinition : FontIconDefinition
    {
        public DuoToneIcons IconDuoId { get; set; }
        public Brush ColorDuo { get; set; }
    }

    /// <summary>
    /// Single-glyph icon description; rendering in Init reads Family, IconId, Color and FontSize,
    /// while Height and Width are not read there.
    /// </summary>
    public class FontIconDefinition : FontIconBase
    {
        public ProIcons IconId { get; set; }
        public FontFamily Family { get; set; }
        public Brush Color { get; set; }
        public double FontSize { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }

    /// <summary>
    /// Icon taken from an existing image resource, looked up by this key in Init instead of being
    /// rendered from a font.
    /// </summary>
    public class SvgIconDefinition : FontIconBase
    {
        public string SvgResourceName { get; set; }
    }

    public class FontIconBase
    {
        /// <summary>
        /// Image filled in by Init; stays null for a font icon whose glyph is not found.
        /// </summary>
        public ImageSource ImgSource { get; set; }
    }

    public static class FontIconsManager
    {
        /// <summary>
        /// Font families resolved from application resources in Init; each is null if its resource
        /// is missing or is not a FontFamily.
        /// </summary>
        private static FontFamily FontAwesome300 { get; set; }
        public static FontFamily FontAwesome400 { get; set; }
        private static FontFamily FontAwesome900 { get; set; }
        private static FontFamily FontAwesomeduotone900 { get; set; }
        /// <summary>
        /// Name-to-definition map created by Init; it is null until then, so GetById must not run
        /// earlier.
        /// </summary>
        private static Dictionary<string, FontIconBase> MapIconsCache;
        public const int DefaultSize = 16;
        public static readonly Brush DefaultBrush = SystemColors.WindowTextBrush; 
        private static Brush BlueColor = new SolidColorBrush(Color.FromArgb(255, 11, 113, 226));

        public static void Init()
        {
            FontAwesome300 = Application.Current.TryFindResource("FontAwesome300") as FontFamily;
            FontAwesome400 = Application.Current.TryFindResource("FontAwesome400") as FontFamily;
            FontAwesome900 = Application.Current.TryFindResource("FontAwesome900") as FontFamily;
            FontAwesomeduotone900 = Application.Current.TryFindResource("FontAwesomeduotone900") as FontFamily;

            // Each Init call builds a new map, so definitions handed out by an earlier call are
            // not updated.
            MapIconsCache = new Dictionary<string, FontIconBase>
            {
                {
                    "folder16x16OpenTmp",
                    new FontIconDefinition {Height = 16.0, Width = 16.0, IconId = ProIcons.FolderOpen, Color = BlueColor, FontSize = 16d, Family = FontAwesome400,}
                },
                {
                    "folder16x16Closed",
                    new FontIconDefinition {Height = 16.0, Width = 16.0, IconId = ProIcons.Folder, Color = BlueColor, FontSize = 16d, Family = FontAwesome400, }
    },
                {
                    "folder16x16Open",
                    new DualIconDefinition {Height = 16.0, Width = 16.0, IconId = ProIcons.FolderOpen, IconDuoId = DuoToneIcons.FolderOpen, Color = BlueColor, ColorDuo = Brushes.Red, FontSize = 18.0, Family = FontAwesomeduotone900, }
                }
            };

            // Freezing makes each image immutable, so one shared instance can be used by many
            // elements and across threads.
            foreach (var icon in MapIconsCache)
            {
                // DualIconDefinition is tested before FontIconDefinition because it derives from
                // it; in the reverse order, two-layer entries would be rendered as a single glyph.
                if (icon.Value is SvgIconDefinition)
                {
                    icon.Value.ImgSource = Application.Current.TryFindResource(((SvgIconDefinition)icon.Value).SvgResourceName) as ImageSource;
                    icon.Value.ImgSource.Freeze();
                }
                else if (icon.Value is DualIconDefinition)
                {
                    icon.Value.ImgSource = GetImageSrcDuo(((FontIconDefinition)icon.Value).Family, ((FontIconDefinition)icon.Value).IconId, ((DualIconDefinition)icon.Value).IconDuoId, ((FontIconDefinition)icon.Value).Color, ((DualIconDefinition)icon.Value).ColorDuo, ((FontIconDefinition)icon.Value).FontSize);
                    icon.Value.ImgSource?.Freeze();
                }
                else if (icon.Value is FontIconDefinition)
                {
                    icon.Value.ImgSource = GetImageSrc(((FontIconDefinition)icon.Value).Family, ((FontIconDefinition)icon.Value).IconId, ((FontIconDefinition)(icon.Value)).Color, ((FontIconDefinition)icon.Value).FontSize);
                    icon.Value.ImgSource?.Freeze();
                }
                
                icon.Value.ImgSource?.Freeze();
            }
        }
        
        /// <summary>
        /// Converts the enum to its underlying number with invariant culture; for example, a member
        /// with value 0x41 yields 65, which Find then looks up as the character 'A'.
        /// </summary>
        private static int UniCode<TEnum>(this TEnum icon) where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            return icon.ToInt32(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first typeface whose glyph typeface maps the icon's character code, with gt
        /// and glyphIndex describing that glyph. It returns null if none does, and in that case the
        /// out values must not be relied on.
        /// </summary>
        public static Typeface Find<TEnum>(this IEnumerable<Typeface> typefaces, TEnum icon, out GlyphTypeface gt,
            out ushort glyphIndex) where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            gt = null;
            glyphIndex = 42;

            var characterIndex = icon.UniCode();
            foreach (var typeface in typefaces)
            {
                if (typeface.TryGetGlyphTypeface(out gt) &&
                    gt.CharacterToGlyphMap.TryGetValue(characterIndex, out glyphIndex))
                {
                    return typeface;
                }
            }

            return null;
        }

        /// <summary>
        /// Read once, when the class is first used, and kept for the rest of the process.
        /// </summary>
        private static readonly int Dpi = GetDpi();

        /// <summary>
        /// Scales a pixel size by 72/Dpi; at 96 DPI a size of 16 becomes 16 × 0.75 = 12, and at 144
        /// DPI it becomes 8.
        /// </summary>
        private static double PixelsToPoints(double size)
        {
            return size * (72d / Dpi);
        }

        /// <summary>
        /// Reads the non-public static Dpi property of SystemParameters through reflection and
        /// unboxes it as an int.
        /// </summary>
        private static int GetDpi()
        {
            return (int) typeof(SystemParameters).GetProperty("Dpi", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null, null);
        }

        /// <summary>
        /// Builds a one-glyph GlyphRun at the origin, using that glyph's own advance width, and
        /// wraps it in a DrawingImage; a null brush falls back to DefaultBrush.
        /// </summary>
        private static ImageSource ToImageSource(Brush foregroundBrush, double size, GlyphTypeface gt,
            ushort glyphIndex)
        {
            var emSize = PixelsToPoints(size);

            var advanceWidth = gt.AdvanceWidths[glyphIndex];

            var glyphRun = new GlyphRun(gt, 0, false, emSize, new[] {glyphIndex}, new Point(0d, 0d),
                new[] {advanceWidth}, null, null, null, null, null, null);
            return new DrawingImage(new GlyphRunDrawing(foregroundBrush ?? DefaultBrush, glyphRun));
        }

        /// <summary>
        /// Places both glyph runs at the same origin and size in one DrawingGroup, so the second is
        /// painted over the first; each null brush falls back to DefaultBrush.
        /// </summary>
        private static ImageSource ToImageSourceDuo(Brush foregroundBrush, Brush foregroundBrushDuo, double size,
            GlyphTypeface gt, GlyphTypeface gtDuo, ushort glyphIndex, ushort glyphIndexDuo)
        {
            var emSize = PixelsToPoints(size);

            var advanceWidth = gt.AdvanceWidths[glyphIndex];
            var advanceWidth2 = gt.AdvanceWidths[glyphIndexDuo];

            var glyphRun = new GlyphRun(gt, 0, false, emSize, new[] {glyphIndex}, new Point(0d, 0d),
                new[] {advanceWidth}, null, null, null, null, null, null);
            var glyphRun2 = new GlyphRun(gtDuo, 0, false, emSize, new[] {glyphIndexDuo}, new Point(0d, 0d),
                new[] {advanceWidth2}, null, null, null, null, null, null);

            var glyphRunDrawing1 = new GlyphRunDrawing(foregroundBrush ?? DefaultBrush, glyphRun);
            var glyphRunDrawing2 = new GlyphRunDrawing(foregroundBrushDuo ?? DefaultBrush, glyphRun2);


            return new DrawingImage(new DrawingGroup()
                {Children = {new DrawingImage(glyphRunDrawing1).Drawing, new DrawingImage(glyphRunDrawing2).Drawing}});
        }

        /// <summary>
        /// Searches every typeface of the family for the icon and returns null when none has the
        /// glyph.
        /// </summary>
        private static ImageSource GetImageSrc(FontFamily fontFamily, ProIcons iconId, Brush foregroundBrush,
            double size = DefaultSize)
        {
            GlyphTypeface gt;
            ushort glyphIndex;

            var solidTypeface = fontFamily.GetTypefaces().Find(iconId, out gt, out glyphIndex);
            return solidTypeface == null
                ? null
                : ToImageSource(foregroundBrush, size, gt, glyphIndex);
        }

        /// <summary>
        /// Finds both glyphs independently in the same family; if either is missing, the whole icon
        /// is null rather than a partial image.
        /// </summary>
        private static ImageSource GetImageSrcDuo(FontFamily fontFamily, ProIcons iconId, DuoToneIcons iconIdDuo,
            Brush foregroundBrush, Brush foregroundBrushDuo, double size = DefaultSize)
        {
            GlyphTypeface gt;
            ushort glyphIndex;
            var solidTypeface = fontFamily.GetTypefaces().Find(iconId, out gt, out glyphIndex);

            GlyphTypeface gt2;
            ushort glyphIndex2;
            var secondaryTypeface = fontFamily.GetTypefaces().Find(iconIdDuo, out gt2, out glyphIndex2);

            return solidTypeface == null || secondaryTypeface == null
                ? null
                : ToImageSourceDuo(foregroundBrush, foregroundBrushDuo, size, gt, gt2, glyphIndex, glyphIndex2);
        }

        /// <summary>
        /// Returns the shared cached definition itself, so a change made by one caller is seen by
        /// all later callers; blank or unknown names give null.
        /// </summary>
        public static FontIconBase GetById(string iconId)
        {

            if (string.IsNullOrWhiteSpace(iconId) || !MapIconsCache.ContainsKey(iconId))
            {

                return null;
            }

            return MapIconsCache[iconId];
        }
    }
}

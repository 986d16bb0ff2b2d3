using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

namespace Cyverex.ServiceManager.UIScheme.Core.Utilities
{
    /// <summary>
    /// Image shown by the client; ShouldFadeIn defaults to true.
    /// </summary>
    public sealed class Image : UIComponent
    {
        public ImageFit ImageFit { get; set; }
        public bool ShouldFadeIn { get; set; } = true;

        /// <summary>
        ///  Alternate text to display if icon image fails to load. To avoid ambiguity with aria-label, this should be less than 255 chars.
        ///  This overrides aria-label when provided for consistent behavior. To decorate this icon with aria info, use `iconProps` instead.
        /// </summary>
        public string? Alt { get; set; }

        /// <summary>
        /// Image source, required for anything to display.
        /// </summary>
        public string Src { get; set; }

        ///  Optional URL for an anchor that wraps the image
        public string? Href { get; set; }
    }
}

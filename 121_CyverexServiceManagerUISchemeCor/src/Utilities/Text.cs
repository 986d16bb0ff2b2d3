/*
 * Text component whose Value must be set. Block defaults to true and Variant to Medium, while
 * Title, Nowrap and Badge stay null unless set.
 */
using Cyverex.ServiceManager.UIScheme.Core.Styles;

namespace Cyverex.ServiceManager.UIScheme.Core.Utilities
{
    public class Text : UIComponent
    {
        public string Value { get; set; } = null!;
        public bool Block { get; set; } = true;
        public string? Title { get; set; }
        public bool? Nowrap { get; set; }
        public TextVariants Variant { get; set; } = TextVariants.Medium;
        public Badge Badge { get; set; }
    }
}

/*
 * Badge data: text that must be set, a BadgeType and an optional font size.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Utilities
{
    public class Badge
    {
        public string Text { get; set; } = null!;
        public BadgeType Type { get; set; }
        public string? FontSize { get; set; }
    }
}

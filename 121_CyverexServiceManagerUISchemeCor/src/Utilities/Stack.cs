/*
 * Container with layout options: Gap is a string defaulting to "10", and both flags default to
 * false.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Utilities
{
    public class Stack : UIContainer
    {
        public string Gap { get; set; } = "10";
        public bool Horizontal { get; set; }
        public string? VerticalAlign { get; set; }
        public bool VerticalFill { get; set; }
    }
}

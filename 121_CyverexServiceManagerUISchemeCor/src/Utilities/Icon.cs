/*
 * Icon component: Name has no nullable marker, while IconName, Rotate and Backward stay null
 * unless set.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Utilities
{
    public class Icon : UIComponent
    {
        public string Name { get; set; }
        public string? IconName { get; set; }
        public bool? Rotate { get; set; }
        public bool? Backward { get; set; }
    }
}

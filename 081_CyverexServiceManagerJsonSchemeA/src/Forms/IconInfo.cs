/*
 * Plain class, unlike the records beside it, holding only a settable icon name.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public class IconInfo
    {
        public string IconName { get; set; }
    }
}

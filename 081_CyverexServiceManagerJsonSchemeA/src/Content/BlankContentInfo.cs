/*
 * Content variant that derives from ContentInfo and holds a single string, BlankViewHtml.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
    public record BlankContentInfo(string BlankViewHtml) : ContentInfo;
}

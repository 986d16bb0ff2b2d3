/*
 * Abstract record with no members; BlankContentInfo derives from it as one content variant.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
    public abstract record ContentInfo;
}

/*
 * Title and description property names, each paired with a nullable read-only flag, plus an array
 * of object-fact strings.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record ObjectTitleInfo(string TitleProperty, bool? IsTitleReadonly, string DescriptionProperty, bool? IsDescriptionReadonly, string[] ObjectFacts);
}

/*
 * Bundles object title info, an array of property views, entity actions info and a type-name
 * string into one form record.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record FormInfo(ObjectTitleInfo ObjectTitleInfo, PropertyView[] PropertySets, EntityActionsInfo ActionsInfo, string fullTypeName);
}

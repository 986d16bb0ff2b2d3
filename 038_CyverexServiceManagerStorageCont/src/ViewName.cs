/*
 * View names built at compile time by appending View to each constant's own name, so Initiators
 * becomes InitiatorsView.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public static class ViewName
{
    public const string Initiators = nameof(Initiators) + "View";
    public const string TargetObjects = nameof(TargetObjects) + "View";
    public const string ObjectTypes = nameof(ObjectTypes) + "View";
    public const string ModifiedProperties = nameof(ModifiedProperties) + "View";
}

/*
 * Exposes one compile-time version constant; callers embed its value when compiled.
 */
namespace Cyverex.ServiceManager.UserInterface.Contracts;

public static class JsonSchemeMetadata
{
    public const int Version = 73;
}

/*
 * Placeholders for client-supplied values, each built once when the type initialises, under the
 * "__client__" prefix. For example, PublicUrl is "{__client__.publicUrl}".
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class ClientVars
{
    private const string ClientPrefix = "__client__";

    public static string PackageVersion { get; } = BindablePaths.Bind(ClientPrefix + ".package.version");

    public static string PublicUrl { get; } = BindablePaths.Bind(ClientPrefix + ".publicUrl");

    public static string TimeZone { get; } = BindablePaths.Bind(ClientPrefix + ".timeZone");
}

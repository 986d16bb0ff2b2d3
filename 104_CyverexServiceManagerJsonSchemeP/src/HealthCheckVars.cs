/*
 * Placeholders into health-check result data, each readonly field bound once when the type loads.
 */
using Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class HealthCheckVars
{
	/// <summary>
	/// Both inner segments pass through the ToCamelCase extension from the Strings namespace before
	/// binding.
	/// </summary>
	public static readonly string ProductVersion = BindablePaths.Bind($"results.service.data.{"ApiState".ToCamelCase()}.{"ServerVersion".ToCamelCase()}");
	public static readonly string DatabaseVersion = BindablePaths.Bind("results.database.data.version");
	/// <summary>
	/// The FileSize formatter makes this "{results.database.data.size|FileSize}".
	/// </summary>
	public static readonly string DatabaseSize = BindablePaths.Bind("results.database.data.size", BuiltinFormatters.FileSize);
}

/*
 * Finds embedded manifest resources by name, ignoring case, and deserializes a JSON resource into
 * a typed object with Newtonsoft.Json. GetJson builds the full resource name, and GetStream
 * resolves and opens it.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Cyverex.ServiceManager.UIScheme.Extentions;

public static class AssemblyExtensions
{
	public static Stream GetStream(this Assembly assembly, string resourcePath)
	{
		var resourcePathAssembly = assembly
			.GetManifestResourceNames()
			.FirstOrDefault(f
				=> string.Compare(f, resourcePath, StringComparison.OrdinalIgnoreCase) == 0);

		// Throwing here, when no manifest name matches even ignoring case, keeps a null stream
		// from reaching the reader.
		if (resourcePathAssembly == null)
		{
			throw new Exception($"The resource {resourcePath} does not exist in assembly.");
		}
		return assembly.GetManifestResourceStream(resourcePathAssembly);
	}

	public static T GetJson<T>(this Assembly assembly, string resourcePath)
	{
		// The prefix is the name of the assembly holding this code, which can differ from the
		// assembly being searched.
		var enhancedResourcePath = $"{Assembly.GetExecutingAssembly().GetName().Name}.{resourcePath}";
		using (var stream = GetStream(assembly, enhancedResourcePath))
		using (var reader = new StreamReader(stream, Encoding.UTF8))
		{
			return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
		}
	}
}

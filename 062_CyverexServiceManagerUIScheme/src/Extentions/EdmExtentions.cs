/*
 * Resolves entity types and path strings for UI schemes. The path helpers turn a slash-separated
 * scheme path into segment arrays that end in a cyverex.graph suffix, or trim it to its parent.
 * GetSingletonsMatchRegex reads the service root through the external request service and builds a
 * pattern from its namespace names.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.OData.Edm;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Extentions;

public static class EdmExtentions
{
	public static IEdmEntityType GetEdmEntityType(this IQueryFactory QueryFactory, string schemePath)
	{
		return QueryFactory.CreatePath(schemePath).EntityType;
	}
	public static async Task<string> GetSingletonsMatchRegex(this IExternalRequestService requestService)
	{
		var graph = await requestService.GetAsync("root", null, null);
		var root = graph.ToDerivedType<serviceRoot>();

		var rootNamespace = root?.namespaces?.Select(n => n.name);
		// A null root, null namespaces or an empty list all fail this check and raise
		// InvalidUISchemeException.
		if (rootNamespace?.Any() != true)
		{
			throw new Core.Exceptions.InvalidUISchemeException("Unable to get root namespaces.");
		}

		// With namespaces a and b the pattern is \b(^a|^b).
		var regex = @"\b(" + string.Join("|", rootNamespace.Select(s => $"^{s}")) + ")";
		return regex;
	}
	/// <summary>
	/// The public Get...Path variants differ only in the suffix they pass, so
	/// GetInstanceAnnotationsPath ends in cyverex.graph.getInstanceAnnotations.
	/// </summary>
	public static string[] GetEffectiveNavigationProperties(this string schemePath)
	{
		return GetEffectivePath(schemePath, "effectiveNavigationProperties");
	}
	public static string[] GetEffectiveAnnotationsPath(this string schemePath)
	{
		return GetEffectivePath(schemePath, "effectiveAnnotations");
	}
	public static string[] GetInstanceAnnotationsPath(this string schemePath)
	{
		return GetEffectivePath(schemePath, "getInstanceAnnotations");
	}
	public static string[] GetEffectiveActionAnnotationsPath(this string schemePath)
	{
		return GetEffectivePath(schemePath, "effectiveActionAnnotations");
	}
	private static string[] GetEffectivePath(this string schemePath, string effectivePath)
	{
		var effectiveAnnotationsPath = schemePath.Split("/");
		if (effectiveAnnotationsPath.Length < 1)
		{
			throw new Core.Exceptions.InvalidUISchemePathException(schemePath);
		}

		// Numeric segments are dropped and the suffix is appended: "orders/0/lines" gives [orders,
		// lines, cyverex.graph.effectiveAnnotations].
		return effectiveAnnotationsPath
			.Where(p => !int.TryParse(p, out _))
			.Concat(new[] { $"cyverex.graph.{effectivePath}" })
			.ToArray();
	}
	/// <summary>
	/// Drops the last segment: "orders/0/lines" gives "orders/0", and a path with no slash gives an
	/// empty string.
	/// </summary>
	public static string GetParentSchemePath(this string schemePath)
	{
		return string.Join("/", schemePath.Split('/').SkipLast(1));
	}
	public static string GetPath(this IEdmProperty property)
	{
		return property.DeclaringType.GetPath(property.Name);
	}
	/// <summary>
	/// FullTypeName is namespace-qualified, so a property lines on type NS.Order yields
	/// NS.Order/lines.
	/// </summary>
	public static string GetPath(this IEdmType type, string name)
	{
		return type.FullTypeName() + "/" + name;
	}
}

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Extensions;

/// <summary>
/// Schema access helpers
/// </summary>
public static class SchemaPropertyExtension
{
	/// <summary>
	/// Gets property by the property path
	/// </summary>
	/// <param name="schema"></param>
	/// <param name="objectType"></param>
	/// <param name="propertyName"></param>
	/// <returns></returns>
	public static IEdmProperty FindProperty(this ISchema schema, string objectType, string propertyName)
	{
		// A null schema, object type or property name yields null rather than an exception, so
		// callers must null-check the result.
		if (schema == null || objectType == null || propertyName == null)
			return null;

		var type = schema.GetStructuredType(objectType);

		// An object type unknown to the schema also yields null instead of a property lookup on a
		// missing type.
		if (type == null)
			return null;

		return schema.GetProperty(type, propertyName);
	}

	/// <summary>
	/// Gets property by the property path
	/// </summary>
	/// <param name="schema"></param>
	/// <param name="entity"></param>
	/// <param name="propertyName"></param>
	/// <returns></returns>
	public static IEdmProperty FindProperty(this ISchema schema, GraphObject entity, string propertyName)
	{
		if (schema == null || entity == null || propertyName == null)
			return null;

		// The object type is read from the entity itself, so a derived instance resolves
		// properties against its own type rather than the declared one.
		var type = schema.GetStructuredType(entity.GetObjectType());

		if (type == null)
			return null;

		return schema.GetProperty(type, propertyName);
	}
}

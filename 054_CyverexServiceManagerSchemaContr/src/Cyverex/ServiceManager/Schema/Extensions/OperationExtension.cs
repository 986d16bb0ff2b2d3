using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Extensions;

/// <summary>
/// OData Operation access helpers
/// </summary>
public static class OperationExtension
{
	/// <summary>
	/// Converts a native operation to JSON Schema operation
	/// </summary>
	/// <param name="operation"></param>
	/// <returns></returns>
	public static Operation Convert(this IEdmOperation operation)
	{
		// Stays null for an unbound operation, so BindingType and BindingElementType are only set
		// when the first parameter is the binding parameter.
		IEdmType type = null;

		if (operation.IsBound)
			type = operation?.Parameters.FirstOrDefault()?.Type.Definition;

		// Parameters skips one entry for bound operations so the binding parameter never appears
		// twice, once as BindingType and once as a parameter.
		return new Operation
		{
			BindingType = type,
			BindingElementType = type.AsElementType() as IEdmStructuredType,
			Name = operation.Name,
			Signature = operation.GetAnnotationTarget(),
			FullName = operation.FullName(),
			ReturnType = operation.ReturnType?.Definition,
			Parameters = operation.Parameters?
			//Skip the binding parameter
			.Skip(operation.IsBound ? 1 : 0)
			.Select(item => new OperationParam
			{
				Name = item.Name,
				Type = item.Type.Definition,
				IsOptional = item is IEdmOptionalParameter
			}).ToArray(),
			IsFunction = operation.SchemaElementKind == EdmSchemaElementKind.Function
		};
	}
}

/*
 * Converts an OData EDM operation, whether function or action, into the schema's Operation model,
 * copying its name, annotation signature, full name, return type and parameters. For bound
 * operations, the binding type comes from the first declared parameter.
 */
namespace Cyverex.ServiceManager.Schema.Extensions
{
    using Contracts.Extensions;
    using Contracts.Models;
    using Microsoft.OData.Edm;
    using System.Linq;

    internal static class OperationExtension
    {
        internal static Operation Convert(this IEdmOperation operation)
        {
            var isFunc = operation.SchemaElementKind == EdmSchemaElementKind.Function;

            var bindingType = (IEdmType)null;

            if (operation.IsBound)
            {
                // The binding parameter is the first one; with no parameters, bindingType stays
                // null.
                bindingType = operation?.Parameters.FirstOrDefault()
                        ?.Type.Definition;
            }

            // BindingElementType is null when the binding type's element type is not structured,
            // since the `as` cast yields null.
            var action = new Operation
            {
                BindingType = bindingType,
                BindingElementType = bindingType?.AsElementType() as IEdmStructuredType,
                Name = operation.Name,
                Signature = operation.GetAnnotationTarget(),
                FullName = operation.FullName()
            };

            // Stays null when the operation declares no return type.
            action.ReturnType = operation.ReturnType?.Definition;

            // Bound operations skip their binding parameter, so they keep every declared
            // argument except the binding one; unbound operations keep all of them.
            action.Parameters = operation.Parameters?.Skip(operation.IsBound ? 1 : 0).Select(
                    item => new OperationParam
                    {
                        Name = item.Name,
                        Type = item.Type.Definition,
                        IsOptional = item is IEdmOptionalParameter
                    }).ToArray();

            // Only functions set this to true; every other kind yields false.
            action.IsFunction = isFunc;

            return action;
        }
    }
}

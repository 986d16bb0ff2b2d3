namespace Cyverex.ServiceManager.Schema.Contracts.Models;

using Microsoft.OData.Edm;
using System.Collections.Generic;

/// <summary>
/// Represents an operation or action descriptor.
/// </summary>
public class Operation
{
    /// <summary>
    /// Gets or sets the name of the operation.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the full name of the operation.
    /// </summary>
    public string FullName { get; set; }

    /// <summary>
    /// Gets or sets the signature of the operation.
    /// </summary>
    public string Signature { get; set; }

    /// <summary>
    /// Gets or sets the OData metadata type that describes the binding context.
    /// </summary>
    public IEdmType BindingType { get; set; }

    /// <summary>
    /// Gets or sets the element type that this operation can be bound to.
    /// </summary>
    public IEdmStructuredType BindingElementType { get; set; }

    /// <summary>
    /// Gets a value indicating whether the operation is context bound.
    /// </summary>
    public bool IsBound => BindingType != null;

    /// <summary>
    /// Gets or sets the list of operation parameters.
    /// </summary>
    public IEnumerable<OperationParam> Parameters { get; set; }

    /// <summary>
    /// Gets or sets the return value OData type object.
    /// </summary>
    public IEdmType ReturnType { get; set; }

    /// <summary>
    /// Gets or sets the flag indicating whether the operation is a function.
    /// </summary>
    public bool IsFunction { get; set; }
}

/// <summary>
/// Defines an operation or action parameter.
/// </summary>
public class OperationParam
{
    /// <summary>
    /// Gets or sets the name of the operation parameter.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the data type of the parameter.
    /// </summary>
    public IEdmType Type { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whetherthe operation parameter is optional.
    /// </summary>
    public bool IsOptional { get; set; }
}

using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Schema operation with its binding, kind and parameters; ToString shows the signature.
/// </summary>
public class schemaOperation : schemaElement
{
    /// <summary>
    /// Gets or sets the bound.
    /// </summary>
    /// <value>
    /// The bound.
    /// </value>
    [System]
    public bool bound
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the action.
    /// </summary>
    /// <value>
    /// The action.
    /// </value>
    [System]
    public bool action
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the composable.
    /// </summary>
    /// <value>
    /// The composable.
    /// </value>
    [System]
    public bool composable
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the signature.
    /// </summary>
    /// <value>
    /// The signature.
    /// </value>
    [System]
    public string signature
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the type of the return.
    /// </summary>
    /// <value>
    /// The type of the return.
    /// </value>
    [System]
    public string returnType
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the type of the binding.
    /// </summary>
    /// <value>
    /// The type of the binding.
    /// </value>
    [System]
    public string bindingType
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the parameters.
    /// </summary>
    /// <value>
    /// The parameters.
    /// </value>
    [System]
    public schemaOperationParameter[] parameters
    {
        get => GetMember<schemaOperationParameter[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the defined annotations.
    /// </summary>
    /// <value>
    /// The defined annotations.
    /// </value>
    public schemaAnnotation[] definedAnnotations
    {
        // Annotations defined directly on the operation, kept apart from the resolved effective
        // annotations below.
        get => GetMember<schemaAnnotation[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the effective annotations.
    /// </summary>
    /// <value>
    /// The effective annotations.
    /// </value>
    public operationEffectiveAnnotation effectiveAnnotations
    {
        get => GetMember<operationEffectiveAnnotation>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"{signature} Id: {id}";
}

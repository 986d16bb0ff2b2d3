namespace Cyverex.ServiceManager.Common.Contracts;

/// <summary>
/// Marks a contract type that an assembly exports to the other modules of the service domain;
/// Inherited tells whether the types that implement it are exported with it.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class DomainExportsAttribute : Attribute
{
    public DomainExportsAttribute(Type contractType, bool inherited)
    {
        ContractType = contractType;
        Inherited = inherited;
    }

    public Type ContractType { get; }

    public bool Inherited { get; }
}

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a link navigation property wrong entity type exception
/// </summary>
/// <seealso cref="StatusCodeException"/>
public class NoLinkDefinitionException : NotFoundException
{
    /// <summary>
    /// Initializes an instance of a <see cref="NoLinkDefinitionException"/> class.
    /// </summary>
    /// <param name="property">The property.</param>
    /// <param name="table">The table.</param>
    public NoLinkDefinitionException(string property, string table) : base(
        string.Format(Errors.Storage_NoLinkDefinition, property, table))
    {
    }
}

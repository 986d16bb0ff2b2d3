using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Configuration.Contracts;

using static Cyverex.ServiceManager.Resources.Errors;

/// <summary>
/// Represents a entity ID not found exception.
/// </summary>
public class PrincipalIdNotFoundException : NotFoundException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PrincipalIdNotFoundException"/> class.
    /// </summary>
    /// <param name="type">The entity type.</param>
    public PrincipalIdNotFoundException(string type) : base(string.Format(Configuration_PrincipalNotIdFound, type))
    {
    }
}

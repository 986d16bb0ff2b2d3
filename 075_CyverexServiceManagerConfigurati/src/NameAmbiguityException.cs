using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Configuration.Contracts;

using static Cyverex.ServiceManager.Resources.Errors;

/// <summary>
/// Represents a name ambiguity exception.
/// </summary>
public class NameAmbiguityException : BadRequestException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NameAmbiguityException"/> class.
    /// </summary>
    /// <param name="type">The entity type.</param>
    public NameAmbiguityException(string type) : base(string.Format(Configuration_PrincipalNameNotUnique, type))
    {
    }
}

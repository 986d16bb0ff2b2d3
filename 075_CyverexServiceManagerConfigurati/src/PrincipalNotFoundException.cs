using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Configuration.Contracts;

using static Cyverex.ServiceManager.Resources.Errors;

/// <summary>
/// Represents a principal not found exception.
/// </summary>
public class PrincipalNotFoundException : NotFoundException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PrincipalNotFoundException"/> class.
    /// </summary>
    /// <param name="type">The principal type.</param>
    /// <param name="name">The principal name.</param>
    public PrincipalNotFoundException(string type, string name) : base(string.Format(Configuration_PrincipalNotFound, type, name))
    {
    }
}

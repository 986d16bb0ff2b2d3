using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a conflict due to creation constraint failure.
/// </summary>
/// <seealso cref="ConflictException" />
public class CreationConstraintException : ConflictException
{
    /// <summary>
    /// Initializes an instance of a <see cref="CreationConstraintException"/> class.
    /// </summary>
    /// <param name="type">The name of the type.</param>
    public CreationConstraintException(string type) : base(string.Format(Errors.Storage_CreationFailed, type))
    {
    }
}

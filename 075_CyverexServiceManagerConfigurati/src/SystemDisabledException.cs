using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Configuration.Contracts;

using static Cyverex.ServiceManager.Resources.Errors;

/// <summary>
/// Represents a system disabled exception.
/// </summary>
public class SystemDisabledException : ObjectDisabledException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SystemDisabledException"/> class.
    /// </summary>
    /// <param name="name">The system name.</param>
    public SystemDisabledException(string name) : base(string.Format(Configuration_ManagedSystemDisabled, name))
    {
    }
}

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Configuration.Contracts;

/// <summary>
/// Represents a managed system not found exception.
/// </summary>
public class SystemNotFoundException : NotFoundException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SystemNotFoundException"/> class.
    /// </summary>
    /// <param name="messageTemplate">The message template.</param>
    /// <param name="args">The template arguments.</param>
    public SystemNotFoundException(string messageTemplate, params object[] args) : base(messageTemplate, args)
    {
    }
}

using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request which cannot attach to a database file.
/// </summary>
/// <seealso cref="BadRequestException" />
public class CannotAttachException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="CannotAttachException"/> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public CannotAttachException(Exception ex) : base(ex.Message, ex)
    {
    }
}

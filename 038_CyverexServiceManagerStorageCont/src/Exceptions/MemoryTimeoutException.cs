using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a generic timeout due to memory.
/// </summary>
/// <seealso cref="BadRequestException" />
public class MemoryTimeoutException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="MemoryTimeoutException"/> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public MemoryTimeoutException(Exception ex) : base(ex.Message, ex)
    {
    }
}

using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a conflict due to duplicate key values
/// </summary>
/// <seealso cref="ConflictException" />
public class DuplicateKeyException : ConflictException
{
    /// <summary>
    /// Initializes an instance of a <see cref="DuplicateKeyException"/> class.
    /// </summary>
    /// <param name="typeName">The type name.</param>
    /// <param name="duplicateValues">The duplicate values.</param>
    /// <param name="inner">The inner exception.</param>
    public DuplicateKeyException(string typeName, string duplicateValues, Exception inner) : base(
        string.Format(Errors.Storage_UpdateFailedDuplicate, typeName, duplicateValues), inner)
    {
    }
}

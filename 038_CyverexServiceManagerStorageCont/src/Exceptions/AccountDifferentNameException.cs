using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a conflict while attempting to create a new account with different name.
/// </summary>
/// <seealso cref="ConflictException" />
public class AccountDifferentNameException : ConflictException
{
    /// <summary>
    /// Initializes an instance of an <see cref="AccountDifferentNameException"/> class.
    /// </summary>
    /// <param name="inner">The inner exception.</param>
    public AccountDifferentNameException(Exception inner) : base(inner.Message)
    {
    }
}

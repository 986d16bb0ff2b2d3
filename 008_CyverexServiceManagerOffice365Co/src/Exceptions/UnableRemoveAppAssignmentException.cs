/*
 * Bad-request error for an app assignment that could not be removed, wrapping the cause.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class UnableRemoveAppAssignmentException : BadRequestException
{
    public UnableRemoveAppAssignmentException(string message, Exception inner) : base(message, inner)
    {
    }
} 

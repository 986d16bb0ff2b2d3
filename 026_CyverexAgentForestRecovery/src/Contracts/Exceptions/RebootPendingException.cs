/*
 * An exception with no message or data of its own, derived from ApplicationException.
 */
namespace Cyverex.Agent.ForestRecovery.Contracts.Exceptions;
using System;

public class RebootPendingException : ApplicationException
{
    public RebootPendingException()
    {
    }
}

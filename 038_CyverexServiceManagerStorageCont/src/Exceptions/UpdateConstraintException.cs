/*
 * Conflict error whose message is the Storage_UpdateFailed resource format filled with the given
 * type string.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class UpdateConstraintException : ConflictException
{
    public UpdateConstraintException(string type)
        : base(string.Format(Errors.Storage_UpdateFailed, type))
    {
    }
}

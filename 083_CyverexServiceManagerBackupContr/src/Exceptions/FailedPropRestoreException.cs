/*
 * Raises a bad-request error when restoring a single property fails, formatting the property name
 * and the inner error message into the resource text.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Backup.Contracts.Exceptions;

public class FailedPropRestoreException : BadRequestException
{
    /// <summary>
    /// Inner may be null: its message slot is then formatted as empty.
    /// </summary>
    public FailedPropRestoreException(string prop, Exception inner)
        : base(
            string.Format(Errors.Backup_FailedPropRestore,
                prop,
                inner?.Message),
            inner)
    {

    }
}

/*
 * Raises a not-found error listing property names that a restore left out.
 */
using System.Linq;
using System.Collections.Generic;

using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Backup.Contracts.Exceptions;

public class IgnoredSyncedPropsException : NotFoundException
{
    /// <summary>
    /// Names are joined as, for example, "a; b", and the base receives this text separately from
    /// the message template.
    /// </summary>
    public IgnoredSyncedPropsException(IEnumerable<string> props)
        : base(Errors.Backup_IgnoredHybridProps, string.Join("; ", props))
    {
    }
}

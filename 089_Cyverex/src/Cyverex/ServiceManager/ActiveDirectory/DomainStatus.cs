/*
 * Three states, with None as the zero value, then Loaded and Error.
 */
using Microsoft.Extensions.Configuration;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal enum DomainStatus
    {
        None,
        Loaded,
        Error
    }
}

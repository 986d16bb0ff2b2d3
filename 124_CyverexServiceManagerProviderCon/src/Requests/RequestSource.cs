/*
 * Bit flags naming where a request came from; they can be combined.
 */
using System;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    [Flags]
    public enum RequestSource
    {
        None = 0,
        External = 1,
        Internal = 2,
        Admin = 4
    }
}

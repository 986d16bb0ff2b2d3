/*
 * Bit flags for five operation master roles, so several can combine in one value.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    [Flags]
    public enum ADOperationMasterRole
    {

        None = 0,

        SchemaMaster = 1,

        DomainNamingMaster = 2,

        PDCEmulator = 4,

        RIDMaster = 8,

        InfrastructureMaster = 16
    }
}

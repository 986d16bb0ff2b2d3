/*
 * Defines FSMO role flags, each a distinct power of two, so a controller holding several roles has
 * one combined value. Also defines functional levels with consecutive values from 2000 through
 * 2016.
 */
using System;
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Contracts.Models
{
    [Flags]
    public enum FsmoRole
    {
        none = 0,
        schemaMaster = 1,
        domainNamingMaster = 2,
        pDCEmulator = 4,
        rIDMaster = 8,
        infrastructureMaster = 16,
    }

    public enum FunctionalLevel
    {
        WindowsServer2000 = 0,
        WindowsServer2003Mixed = 1,
        WindowsServer2003 = 2,
        WindowsServer2008 = 3,
        WindowsServer2008R2 = 4,
        WindowsServer2012 = 5,
        WindowsServer2012R2 = 6,
        WindowsServer2016 = 7,
    }
}

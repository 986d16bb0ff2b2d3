using System;
using System.Diagnostics.CodeAnalysis;

namespace Cyverex.Agent.ForestRecovery.Security.Native;

/// <summary>
/// Flag values combine bitwise. NONE leaves the computer account in place, while
/// NETSETUP_ACCT_DELETE also asks the domain controller to delete it.
/// </summary>
[Flags]
[SuppressMessage("Naming", "CA1714:Flags enums should have plural names", Justification = "<Pending>")]
[SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "<Pending>")]
public enum UnJoinOptions
{                
    /// <summary>
    /// No option.
    /// </summary>
    NONE = 0,

    /// <summary>
    /// Requests that the domain controller delete the account of the computer joined to the domain.
    /// </summary>      
    NETSETUP_ACCT_DELETE = 0x00000004
}

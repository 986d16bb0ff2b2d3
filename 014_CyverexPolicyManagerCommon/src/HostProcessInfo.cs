using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// One host process in HostProcessDetails.CurrentProcessInfo. No caller reads a member.
    /// </summary>
    [Serializable]
    [DataContract]
    public class HostProcessInfo
    {
    }
}

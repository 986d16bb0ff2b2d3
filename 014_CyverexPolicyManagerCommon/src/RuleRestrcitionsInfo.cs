using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Rule restrictions as listed to the web portal. No caller reads a member.
    /// </summary>
    [DataContract]
    public class RuleRestrcitionsInfo
    {
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// An alert shown in the web portal. No caller reads a member.
    /// </summary>
    [DataContract]
    public class WebPortalAlert
    {
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// What the service hands over after a product update. No caller reads a member.
    /// </summary>
    [DataContract]
    public class PostUpdateContext
    {
    }
}

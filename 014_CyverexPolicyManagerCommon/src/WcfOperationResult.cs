using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Base of operation responses of the service contracts. No caller reads a member of the base.
    /// </summary>
    [DataContract]
    [Serializable]
    public class WcfOperationResult
    {
    }
}

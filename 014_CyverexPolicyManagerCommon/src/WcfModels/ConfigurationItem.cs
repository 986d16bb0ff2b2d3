using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.WcfModels
{
    /// <summary>
    /// A configuration item the configuration manager reads and saves by id. No caller reads a member.
    /// </summary>
    [DataContract]
    public class ConfigurationItem
    {
    }
}

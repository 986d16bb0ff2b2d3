using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Core;
using System;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Fulfillment context
    /// </summary>
    public interface IExecutionContext
    {
        /// <summary>
        /// Keeps the path first given; ObjectAdsPath is set separately and may hold a different
        /// path.
        /// </summary>
        string InitialObjectAdsPath { get; set; }
        /// <summary>
        /// Path of the object actually acted on.
        /// </summary>
        string ObjectAdsPath { get; set; }
        string ObjectClass { get; set; }
        string Server { get; set; }
        Guid ObjectGuid { get; set; }
        /// <summary>
        /// Distinguished Name
        /// </summary>
        string RawDN { get; set; }
        
        /// <summary>
        /// Resolve <see cref="PolicyConfig"/> object for current execution context 
        /// </summary>
        PolicyConfig GetPolicyConfig(Type policyConfigType);
        /// <summary>
        /// Directory services connection manager
        /// </summary>
        ConnectionManager ConnectionManager { get; }
    }
}

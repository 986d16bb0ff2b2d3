using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Update information for one product, as returned by the product update service. No caller reads a member.
    /// </summary>
    [DataContract]
    public class ProductUpdateInformation
    {
    }
}

using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    ///  Represent graph base request parameter with support raw value.
    /// </summary>
    internal abstract class RawValueResourceRequestParameters : ResourceRequestParameters
    {
        /// <summary>
        /// Gets or sets a value indicating whether the request is value request.
        /// </summary>
        public override bool IsValueRequest { get => this.RawValue != null; set { } }

        /// <summary>
        /// Gets or sets the raw value to set.
        /// </summary>
        public byte[] RawValue { get; set; }
    }
}

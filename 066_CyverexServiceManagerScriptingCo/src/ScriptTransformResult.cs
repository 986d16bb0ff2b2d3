using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Scripting.Contracts
{
    /// <summary>
    /// Represents transform operation results. Encapsulates orgianl and transformed object.
    /// </summary>
    public class ScriptTransformResult
    {
        /// <summary>
        /// The transformed object.
        /// </summary>
        public GraphObject Transformed { get; set; }

        /// <summary>
        /// The original object.
        /// </summary>
        public GraphObject Orginal { get; set; }
    }
}

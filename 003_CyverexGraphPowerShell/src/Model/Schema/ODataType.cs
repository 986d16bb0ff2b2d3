using System;

namespace Cyverex.Graph.PowerShell.Model.Schema
{
    /// <summary>
    /// Represents CGraph schema type.
    /// </summary>
    public sealed class ODataType : ODataSchemaObject
    {
        /// <summary>
        /// Gets a boolean value indicating if the type is a collection.
        /// </summary>
        public bool IsCollection { get; set; }

        /// <summary>
        /// Gets a boolean valud indicating if the type is nullable.
        /// </summary>
        public bool IsNullable { get; set; }

        /// <summary>
        /// Gets CLR type descriptor.
        /// </summary>
        public Type Type { get; set; }
    }
}

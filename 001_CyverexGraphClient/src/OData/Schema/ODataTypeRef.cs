using System;

namespace Cyverex.Graph.Client.OData.Schema
{
    /// <summary>
    /// Base class for OData type references.
    /// </summary>
    public abstract class ODataTypeRefBase
    {
        /// <summary>
        /// Gets the flags indicating additional type attributes (nullability etc).
        /// </summary>
        public ODataTypeRefFlags Flags { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this instance is a CLR type.
        /// E.g ClrType vs. an EdmType.
        /// </summary>
        public abstract bool IsClrType { get; }

        /// <summary>
        /// Gets a value indicating whether this type is an enumeration.
        /// </summary>
        public abstract bool IsEnum { get; }

        /// <summary>
        /// Gets a value indicating whether this type is a collection.
        /// </summary>
        public bool IsCollection => (Flags & ODataTypeRefFlags.Collection) == ODataTypeRefFlags.Collection;

        /// <summary>
        /// Gets a value indicating whether this type is nullable.
        /// </summary>
        public bool IsNullable => (Flags & ODataTypeRefFlags.Nullable) == ODataTypeRefFlags.Nullable;

        /// <summary>
        /// Gets a value indicating whether this instance is a unicode string or not.
        /// </summary>
        public bool IsUnicode => (Flags & ODataTypeRefFlags.Unicode) == ODataTypeRefFlags.Unicode;
    }
}

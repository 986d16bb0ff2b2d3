/*
 * Declares an internal sealed attribute, allowed once on classes, properties, fields, events,
 * parameters, return values and generic parameters and not inherited, that holds a public
 * read-only byte array of flags.
 */
using System;

namespace System.Runtime.CompilerServices
{
#pragma warning disable CA1019 // Define accessors for attribute arguments
#pragma warning disable SA1649 // File name should match first type name

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte b)
        {
            // Wraps the single byte in a one-element array, so both constructors fill the same
            // field.
            NullableFlags = new[] { b };
        }

        public NullableAttribute(byte[] b)
        {
            // Stores the array reference as given; a null argument leaves the field null.
            NullableFlags = b;
        }
    }
}

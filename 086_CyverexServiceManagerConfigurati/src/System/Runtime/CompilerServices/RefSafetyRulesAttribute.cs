/*
 * Declares an internal sealed attribute, allowed once per module and not inherited, that keeps the
 * integer passed to its constructor in a public read-only Version field.
 */
using System;

namespace System.Runtime.CompilerServices
{
#pragma warning disable CA1019 // Define accessors for attribute arguments
#pragma warning disable CA1801 // Remove unused parameter
#pragma warning disable SA1649 // File name should match first type name

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}

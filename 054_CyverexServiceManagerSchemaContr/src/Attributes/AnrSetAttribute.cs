/*
 * Marks a property with a flag attribute whose Value starts as true.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class AnrSetAttribute : CaFlagsAttribute
    {
    }
}

/*
 * Settable holder for a named range with a low bound, an optional high bound, a Next string and a
 * RangeKind.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    internal class AttributeRange
    {
        internal string Name { get; set; } = null!;
        internal int Low { get; set; }
        internal int? High { get; set; }
        internal string Next { get; set; }=null!;
        internal RangeKind Kind { get; set; }
    }
}

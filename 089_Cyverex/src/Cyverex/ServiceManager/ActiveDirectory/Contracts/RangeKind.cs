/*
 * Lists the kinds of value range; None is 0, the default value.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    enum RangeKind
    {
        None,

        Regular,

        DeltaRemoval,

        DeltaAddition
    }
}

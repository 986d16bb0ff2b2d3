/*
 * Declares navigation multiplicities, with unknown as 0, and action types, where custom is 0 and
 * so the default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema
{
    /// <ignore/>
    public enum navigationMultiplicity
    {
        unknown = 0,

        zeroOrOne = 1,

        one = 2,

        many = 3
    }

    /// <ignore/>
    public enum actionType
    {
        custom = 0,

        delete = 1,

        create = 2
    }
}

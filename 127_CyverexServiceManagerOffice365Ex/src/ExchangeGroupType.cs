/*
 * Group type names as string constants, each equal to its own identifier.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class ExchangeGroupType
    {
        public const string Universal = nameof(Universal);
        public const string SecurityEnabled = nameof(SecurityEnabled);
    }
}

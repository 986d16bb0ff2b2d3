/*
 * String constants naming mailbox sub types; nameof makes each value equal its identifier, so Room
 * holds "Room".
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class ConvertibleMailboxSubType
    {
        public const string Regular = nameof(Regular);
        public const string Room = nameof(Room);
        public const string Equipment = nameof(Equipment);
        public const string Shared = nameof(Shared);
    }
}

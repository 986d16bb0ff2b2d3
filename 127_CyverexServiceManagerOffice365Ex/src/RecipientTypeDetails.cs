/*
 * Finer recipient type names as nameof string constants, so each value equals its identifier and a
 * rename changes the value. All but GuestMailUser end in Mailbox, and UserMailbox has the same
 * text as RecipientType.UserMailbox.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class RecipientTypeDetails
    {
        public const string DiscoveryMailbox = nameof(DiscoveryMailbox);
        public const string EquipmentMailbox = nameof(EquipmentMailbox);
        public const string GroupMailbox = nameof(GroupMailbox);
        public const string LegacyMailbox = nameof(LegacyMailbox);
        public const string LinkedMailbox = nameof(LinkedMailbox);
        public const string LinkedRoomMailbox = nameof(LinkedRoomMailbox);
        public const string RoomMailbox = nameof(RoomMailbox);
        public const string SchedulingMailbox = nameof(SchedulingMailbox);
        public const string SharedMailbox = nameof(SharedMailbox);
        public const string TeamMailbox = nameof(TeamMailbox);
        public const string UserMailbox = nameof(UserMailbox);
        public const string GuestMailUser = nameof(GuestMailUser);
    }
}

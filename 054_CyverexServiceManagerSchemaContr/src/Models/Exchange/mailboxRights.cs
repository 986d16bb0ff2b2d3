/*
 * Declares mailbox rights as single bits without [Flags], so a combination such as FullAccess |
 * DeleteItem (0x10001) formats as its number.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Exchange
{
    public enum mailboxRights
    {
        FullAccess = 0x00000001,
        ExternalAccount = 0x00000004,
        DeleteItem = 0x00010000,
        ReadPermission = 0x00020000,
        ChangePermission = 0x00040000,
        ChangeOwner = 0x00080000,
    }
}

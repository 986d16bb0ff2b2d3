/*
 * Enum with the single right SendAs, numbered 1 so that zero has no name.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public enum RecipientAccessRight
    {
        SendAs = 1
    }
}

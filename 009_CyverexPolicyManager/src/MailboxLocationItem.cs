/*
 * Holds a mailbox location's Id, Name, Region, Location and Position, all as strings.
 */
namespace Cyverex.PolicyManager
{
    public class MailboxLocationItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Region { get; set; }
        public string Location { get; set; }
        public string Position { get; set; }
    }
}

/*
 * Recipient type names as string constants, each equal to its identifier through nameof, so
 * renaming a constant changes its value too. The eight names cover mailboxes, mail users,
 * contacts, mail groups and public folders.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class RecipientType
    {
        public const string DynamicDistributionGroup = nameof(DynamicDistributionGroup);
        public const string MailContact = nameof(MailContact);
        public const string MailNonUniversalGroup = nameof(MailNonUniversalGroup);
        public const string MailUniversalDistributionGroup = nameof(MailUniversalDistributionGroup);
        public const string MailUniversalSecurityGroup = nameof(MailUniversalSecurityGroup);
        public const string MailUser = nameof(MailUser);
        public const string PublicFolder = nameof(PublicFolder);
        public const string UserMailbox = nameof(UserMailbox);
    }
}

/*
 * Typed view of a mail-enabled Exchange recipient built on DirectoryObject. Every property is a
 * get/set pair that calls the inherited GetMember and SetMember with only the target type, so the
 * class declares no fields of its own and holds no logic beyond these calls. Multi-valued settings
 * are string arrays, flags are bool, and the single timestamp is a DateTime.
 */
using System;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public class MailEnabledRecipient : DirectoryObject
    {
        /// <summary>
        /// Sender restriction lists are plain string arrays, and this class does not check the form
        /// of any entry.
        /// </summary>
        public string[] acceptMessagesOnlyFrom
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public string[] acceptMessagesOnlyFromSendersOrMembers
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public string[] addressListMembership
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public string[] administrativeUnits
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The @ prefix only escapes the identifier, so the property is still named alias wherever
        /// its name is used.
        /// </summary>
        public string @alias
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Custom attributes are declared in string sort order, 1, then 10 to 15, then 2 to 9, and
        /// all fifteen are present.
        /// </summary>
        public string customAttribute1
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute10
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute11
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute12
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute13
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute14
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute15
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute2
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute3
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute4
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute5
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute6
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute7
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute8
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string customAttribute9
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string displayName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Kept apart from primarySmtpAddress; in this class, setting one does not update the
        /// other.
        /// </summary>
        public string[] emailAddresses
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Typed as plain bool, so through this property a caller can't tell an unset value from
        /// false; the same holds for every bool flag here.
        /// </summary>
        public bool emailAddressPolicyEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        public string externalDirectoryObjectId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string[] grantSendOnBehalfTo
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public bool hiddenFromAddressListsEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// A non-nullable DateTime, so this property always yields a value and has no null form for
        /// a missing time.
        /// </summary>
        public DateTime lastExchangeChangedTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }

        public string legacyExchangeDN
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Sizes are strings rather than numbers, so this class neither parses nor checks the
        /// value; maxSendSize works the same way.
        /// </summary>
        public string maxReceiveSize
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string maxSendSize
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public bool moderationEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        public string organizationalUnit
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string[] policiesExcluded
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public string primarySmtpAddress
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Stored as a string; its values can be compared with the RecipientType constants, such as
        /// RecipientType.UserMailbox.
        /// </summary>
        public string recipientType
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Also a string; its values can be compared with the RecipientTypeDetails constants.
        /// </summary>
        public string recipientTypeDetails
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string[] rejectMessagesFrom
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public string[] rejectMessagesFromSendersOrMembers
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public bool requireSenderAuthenticationEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// A string rather than an enum, so any text set here is stored without checks in this
        /// class.
        /// </summary>
        public string sendModerationNotifications
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string simpleDisplayName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string[] uMDtmfMap
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Another address field that this class keeps separate from primarySmtpAddress and
        /// emailAddresses.
        /// </summary>
        public string windowsEmailAddress
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}

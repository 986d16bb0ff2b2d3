namespace Cyverex.PolicyManager.FamilyGroups
{
    internal static partial class GroupEngineFGs
    {
        /// <summary>
        /// The keys of the Microsoft 365 group's parameter table (BuildO365GroupParameters): the create command's
        /// parameter names, the ones CollectGroupsToUpdateProperties compares with the existing group.
        /// </summary>
        internal static class O365GrouDefCols
        {
            internal const string DisplayName = nameof(DisplayName);
            internal const string Description = nameof(Description);
            internal const string AAUId = nameof(AAUId);
            internal const string OwnerIds = nameof(OwnerIds);
            internal const string Type = nameof(Type);
            internal const string CreateTeam = nameof(CreateTeam);
            internal const string Privacy = nameof(Privacy);
            internal const string AutoSubscribeNewMembers = nameof(AutoSubscribeNewMembers);
            internal const string AllowGuests = nameof(AllowGuests);
            internal const string securityEnabled = nameof(securityEnabled);
            internal const string mailEnabled = nameof(mailEnabled);
            internal const string PrimarySmtpAddress = nameof(PrimarySmtpAddress);
            internal const string Alias = nameof(Alias);
            internal const string HiddenFromAddressListsEnabled = nameof(HiddenFromAddressListsEnabled);
            internal const string RequireSenderAuthenticationEnabled = nameof(RequireSenderAuthenticationEnabled);
            internal const string AcceptMessagesOnlyFrom = nameof(AcceptMessagesOnlyFrom);
            internal const string RejectMessagesFrom = nameof(RejectMessagesFrom);
        }

        /// <summary>The Microsoft 365 group kinds the parameter table's Type names.</summary>
        internal static class O365GroupsTypes
        {
            internal const string Security = nameof(Security);
            internal const string Unified = nameof(Unified);
            internal const string Distribution = nameof(Distribution);
        }

        /// <summary>A Microsoft 365 group's visibility (Privacy).</summary>
        internal static class O365GroupsPrivacyTypes
        {
            internal const string Private = nameof(Private);
            internal const string Public = nameof(Public);
        }

        /// <summary>The longest values the AD group's properties take.</summary>
        internal static class MaxADobjectLengths
        {
            internal const int MaxsAMAcCountName_256 = 256;
            internal const int MaxGroupEmailPrefix_256 = 256;
            internal const int MaxGroupEmailAliasLength_256 = 256;
        }

        /// <summary>
        /// What ExcludeInvalidSymbols puts in place of an invalid symbol in the AD group's names (its replaceTo):
        /// nothing, as the Microsoft 365 builder passes.
        /// </summary>
        private const string maxLtngth256CharsWarning = "";
    }
}

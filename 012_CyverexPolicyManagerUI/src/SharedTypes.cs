/*
 * Shared UI contracts and enums for the policy manager. Two delegates type action-pane calls and
 * property-state changes. IMembershipTusteeParent is the interface a membership rule item uses to
 * ask its parent to remove, copy or reorder it by Guid. The enums cover search scopes, deprecation
 * bits, CSV parse handling, scheduling, tabs, service status and splash results, and
 * ObjectPickerWellknownSections names picker query sections as string constants.
 */
using System;
using Cyverex.PolicyManagerUI.CmdLetsUI;

namespace Cyverex.PolicyManagerUI
{
    public delegate void ActionCall(ActionRootPaneItem item);

    /// <summary>
    /// Name is 0 and RuleorValue is 2, while the members from AdminUnit on are powers of two. The
    /// enum has no Flags attribute.
    /// </summary>
    public enum AttributePolicySearchEnum
    {
        Name = 0,
        Property = 1,
        RuleorValue = 2,
        AdminUnit = 4,
        WebQuery = 8,
        WebAction = 16,
        Trustee = 32,
    }

    internal enum ContainerType
    {
        Reports = 0,
        Lists = 1,
    }

    /// <summary>
    /// Bits combine: Deprecated | Migrated is 1 + 4 = 5, and None (0) means no bit is set.
    /// </summary>
    [Flags]
    public enum DeprecationStatus
    {
        None = 0,
        Deprecated = 1,
        Obsolete = 2,
        Migrated = 4,
    }

    /// <summary>
    /// Numbering starts at 1, so default(GroupsRulesType), which is 0, matches no named member.
    /// </summary>
    public enum GroupsRulesType
    {
        DynamicGroups = 1,
        RestrictedGroups = 2,
        FamilyGroups = 3,
    }

    /// <summary>
    /// Reordering goes through the CanMoveUp and CanMoveDown checks, each keyed by the rule's Guid.
    /// The rest exposes shared parent state: a busy flag, a trustee mode, Notify, Update and the
    /// owning ConfigWindowViewModel.
    /// </summary>
    public interface IMembershipTusteeParent
    {
        void RemoveMemberShipRule(Guid id);
        void CopyMemberShipRule(Guid id);
        void MoveUpMemberShipRule(Guid id);
        void MoveDownMemberShipRule(Guid id);
        bool CanMoveUpMemberShipRule(Guid id);
        bool CanMoveDownMemberShipRule(Guid id);
        string GetTargetExtension();
        bool IsBusy { get; set; }
        bool IsTrusteeWorkingMode { get; }
        void Notify(string property);
        ConfigWindowViewModel ParentVM { get; }
        void Update();
    }

    public enum KnownFolder
    {
        Contacts = 0,
        Downloads = 1,
        Favorites = 2,
        Links = 3,
        SavedGames = 4,
        SavedSearches = 5,
    }

    /// <summary>
    /// Chooses how a missing field is handled: raise a parse error, or substitute an empty value or
    /// null.
    /// </summary>
    public enum MissingFieldAction
    {
        ParseError = 0,
        ReplaceByEmpty = 1,
        ReplaceByNull = 2,
    }

    public static class ObjectPickerWellknownSections
    {
        public const string QueriesForGroupsObjPicker = "QueriesForGroupsObjPicker";
        public const string QueriesForMembersPicker = "QueriesForMembersPicker";
        public const string QueriesForTrusteesPicker = "QueriesForTrusteesPicker";
        public const string QueriesForUserPicker = "QueriesForUserPicker";
        public const string QueriesForComputerPicker = "QueriesForComputerPicker";
        public const string QueriesForSelectObjectPicker = "QueriesForSelectObjectPicker";
    }

    /// <summary>
    /// Chooses what a parse error does: raise an event, skip to the next line, or throw.
    /// </summary>
    public enum ParseErrorAction
    {
        RaiseEvent = 0,
        AdvanceToNextLine = 1,
        ThrowException = 2,
    }

    public delegate void PropStateChangedEvent(AttrPropDef prop);

    /// <summary>
    /// Undefined is 0, so an uninitialized schedule type reads as Undefined rather than as any real
    /// schedule.
    /// </summary>
    public enum ScheduleTypes
    {
        Undefined = 0,
        OneTime = 1,
        Hourly = 2,
        Daily = 3,
        Weekly = 4,
        Monthly = 5,
    }

    public enum SelectedRootTab
    {
        ConfigurationItems = 0,
        AutomationItems = 1,
        KnowledgeItems = 2,
        ExtensionsItems = 3,
        QueueItems = 4,
        AttentionItems = 5,
        AttentionItemsNU = 6,
    }

    internal enum ServiceStatusEnum
    {
        Unknown = 0,
        Idle = 1,
        Busy = 2,
        Stoped = 3,
    }

    public enum SplashDialogResults
    {
        Unknown = 0,
        ServiceNotStarted = 1,
        ServiceIsStarting = 2,
        ClosedByUser = 3,
        ServiceReady = 4,
    }

    /// <summary>
    /// All is 3, which equals UnquotedOnly | QuotedOnly, so testing either bit on All succeeds.
    /// </summary>
    [Flags]
    public enum ValueTrimmingOptions
    {
        None = 0,
        UnquotedOnly = 1,
        QuotedOnly = 2,
        All = 3,
    }

    public enum WebFilter
    {
        Generic = 0,
        Query = 1,
        Action = 2,
    }
}

/*
 * Builds a fixed list of link definitions that connect the job-related entity types: Jobs,
 * JobHistory, ActionHistory, HistoryRecords, Messages and NotificationRules. Each definition names
 * a left type, a relation and a right type. It can also name the key property joined on each side
 * and a back-link name. Each one carries a combination of LinkFlags and a GUID identity.
 * GetDefinitions takes no input, and every call builds a new array of fourteen definitions that
 * reuse the GUIDs held in the readonly fields.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Jobs;

public sealed class JobLinkDefintionBuilder : ILinkDefintionBuilder
{
    /// <summary>
    /// Identity of the Jobs to JobHistory executionHistory link. It is parsed from a constant
    /// string, so it is the same for every instance and every call.
    /// </summary>
    private readonly Guid jobHistoryId = Guid.Parse("26F5707D-432C-4EB9-A6B9-9062823AB1F2");
    /// <summary>
    /// Identity of the JobHistory to ActionHistory actions link.
    /// </summary>
    private readonly Guid actionHistoryId = Guid.Parse("D99480B8-52F8-440C-AD69-15373B37A936");

    /// <summary>
    /// Identities of the two producedChanges links to HistoryRecords, one from JobHistory and one
    /// from ActionHistory.
    /// </summary>
    private readonly Guid jobRecordChangesId = Guid.Parse("5D01AF0F-93E6-4A8E-94F3-583C26547CC8");
    private readonly Guid actionRecordChangesId = Guid.Parse("070A8903-7E90-4263-8992-0BB9A1C930F3");

    /// <summary>
    /// Identity of the JobHistory to Jobs link whose right key is lastInstanceId and whose
    /// back-link is lastInstance.
    /// </summary>
    private readonly Guid lastInstanceId = Guid.Parse("0DFC7455-7826-4429-B552-D6D499C7F9B0");

    /// <summary>
    /// Identities of the messages links to Messages, one from ActionHistory and one from
    /// JobHistory, both joined on executionPath.
    /// </summary>
    private readonly Guid actionMsgsId = Guid.Parse("8DA200D6-E044-42FE-A80C-42C831C979CF");
    private readonly Guid instanceMsgsId = Guid.Parse("0CC643DE-89C5-4DAF-9010-F3D81F346A0B");

    /// <summary>
    /// Identities of the two childItems links, one from JobHistory to ActionHistory and one the
    /// other way, each with the back-link name parent.
    /// </summary>
    private readonly Guid jobRecordChildrenId = Guid.Parse("747AF7AD-1917-4302-BC2B-A1FBF6FCCBA2");
    private readonly Guid actionRecordChildrenId = Guid.Parse("366C47E5-E483-4FF6-AC89-B5022775587E");

    /// <summary>
    /// Identities of the four transitiveChildItems links, one for each pairing of JobHistory and
    /// ActionHistory as left and right type. All four carry the NotPersisted flag.
    /// </summary>
    private readonly Guid actionRecordJobChildrenId = Guid.Parse("466C47E5-E483-4FF6-AC89-B5022775587E");
    private readonly Guid actionRecordActionChildrenId = Guid.Parse("566C47E5-E483-4FF6-AC89-B5022775587E");
    private readonly Guid jobRecordActionChildrenId = Guid.Parse("847AF7AD-1917-4302-BC2B-A1FBF6FCCBA2");
    private readonly Guid jobRecordJobChildrenId = Guid.Parse("947AF7AD-1917-4302-BC2B-A1FBF6FCCBA2");

    /// <summary>
    /// Identity of the Jobs to NotificationRules link with back-link job.
    /// </summary>
    private readonly Guid jobNotificationRulesId = Guid.Parse("106BC460-8EE1-40B8-BF5B-D24DBD0B4790");

    /// <summary>
    /// Type names, relations and key names are plain strings and are not checked against the types
    /// at compile time. Changing any of them, or a UniqueId, changes what every caller of this
    /// method receives.
    /// </summary>
    public IEnumerable<LinkDefinition> GetDefinitions()
    {
        // Most links join rows where both sides have equal executionPath values (LeftKey and
        // RightKey). Others name only a RightKey, such as sourceRuleId, lastInstanceId or
        // checkPointId. The ActionHistory producedChanges link and the notificationRules link name
        // no key at all.
        var definitions = new[]
        {
            // Jobs
            new LinkDefinition()
            {
                // Every definition except the lastInstance link includes PatchDisabled. Flags are
                // OR-ed together, so several can apply to one link.
                Flags = LinkFlags.InCanBeEmpty | LinkFlags.OutCanBeEmpty | LinkFlags.PatchDisabled,
                LeftType = "Jobs",
                Relation = "executionHistory",
                RightType = "JobHistory",
                UniqueId = jobHistoryId,
                RightKey = "sourceRuleId",
                BackLink = "sourceRule"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.InCanBeEmpty | LinkFlags.OutCanBeEmpty,
                LeftType = "JobHistory",
                Relation = "",
                RightType = "Jobs",
                RightKey = "lastInstanceId",
                BackLink = "lastInstance",
                UniqueId = lastInstanceId
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.ManyToMany,
                LeftType = "JobHistory",
                Relation = "actions",
                RightType = "ActionHistory",
                UniqueId = actionHistoryId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.ManyToMany | LinkFlags.InCanBeEmpty,
                LeftType = "JobHistory",
                Relation = "childItems",
                BackLink = "parent",
                RightType = "ActionHistory",
                UniqueId = jobRecordChildrenId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.ManyToMany | LinkFlags.InCanBeEmpty,
                LeftType = "ActionHistory",
                Relation = "childItems",
                BackLink = "parent",
                RightType = "JobHistory",
                UniqueId = actionRecordChildrenId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.NotPersisted,
                LeftType = "ActionHistory",
                Relation = "transitiveChildItems",
                RightType = "JobHistory",
                UniqueId = actionRecordJobChildrenId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.NotPersisted,
                LeftType = "ActionHistory",
                Relation = "transitiveChildItems",
                RightType = "ActionHistory",
                UniqueId = actionRecordActionChildrenId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.NotPersisted,
                LeftType = "JobHistory",
                Relation = "transitiveChildItems",
                RightType = "ActionHistory",
                UniqueId = jobRecordActionChildrenId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.NotPersisted,
                LeftType = "JobHistory",
                Relation = "transitiveChildItems",
                RightType = "JobHistory",
                UniqueId = jobRecordJobChildrenId,
                RightKey = "executionPath",
                LeftKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.OutCanBeEmpty,
                LeftType = "JobHistory",
                Relation = "producedChanges",
                RightType = "HistoryRecords",
                UniqueId = jobRecordChangesId,
                RightKey = "checkPointId"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled,
                LeftType = "ActionHistory",
                Relation = "producedChanges",
                RightType = "HistoryRecords",
                UniqueId = actionRecordChangesId
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.ManyToMany,
                LeftType = "ActionHistory",
                LeftKey = "executionPath",
                Relation = "messages",
                UniqueId = actionMsgsId,
                RightType = "Messages",
                RightKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.PatchDisabled | LinkFlags.ManyToMany,
                LeftType = "JobHistory",
                LeftKey = "executionPath",
                Relation = "messages",
                UniqueId = instanceMsgsId,
                RightType = "Messages",
                RightKey = "executionPath"
            },
            new LinkDefinition()
            {
                Flags = LinkFlags.InCanBeEmpty | LinkFlags.PatchDisabled,
                LeftType = "Jobs",
                Relation = "notificationRules",
                RightType = "NotificationRules",
                UniqueId = jobNotificationRulesId,
                BackLink = "job"
            }
        };

        // The array is fully built before it is returned, so callers enumerate fixed values rather
        // than a lazily built sequence.
        return definitions;
    }
}

namespace Cyverex.ServiceManager.Storage.Contracts.Models;

[Flags]
public enum LinkFlags : long
{
    None = 0,
    /// <summary>
    /// Bit 1 &lt;&lt; 1 is unused; Collection starts at 1 &lt;&lt; 2.
    /// </summary>
    HasBacklink = 1 << 0,
    Collection = 1 << 2,
    KeyLink = 1 << 3,
    Hierarchy = 1 << 4,
    External = 1 << 5,
    Path = 1 << 6,
    ParentPath = 1 << 7,
    DeepPath = 1 << 8,
    // Flags the link definitions of the schema, configuration and queries parts set.
    Navigation = 1 << 9,
    Inline = 1 << 10,
    Supplementary = 1 << 11,
    CascadeDelete = 1 << 12,
    Unique = 1 << 13,
    Predefined = 1 << 14,
    InCanBeEmpty = 1 << 15,
    OutCanBeEmpty = 1 << 16,
    PatchDisabled = 1 << 17,
    ManyToMany = 1 << 18,
    NotPersisted = 1 << 19,
    CreateUniqueIndexes = 1 << 20,
    NavigationTarget = 1 << 21,
    // Named by the authority and agent link definitions (040, 004); the link service reads none of them yet.
    DeleteOnLeftdelete = 1 << 22,
    RightKeyIndex = 1 << 23,
    RequireEquals = 1 << 24,
    ReplaceForward = 1 << 25,
    AllowSelfLink = 1 << 26,
    // Named by the reporting link definitions (074): the reports of a job depend on it.
    Prerequisite = 1 << 27,
    // Named by the audit and backup link definitions (091, 095).
    TemplateTableUnused = 1 << 28,
    Backup = 1 << 29,
    DayIsolated = 1 << 30,
    // Named by the alerting link definitions (128): each target has one source, a target may sit
    // under several sources, the link is unique per execution path.
    TargetOne = 1L << 31,
    TargetMultiple = 1L << 32,
    PathUnique = 1L << 33,
}

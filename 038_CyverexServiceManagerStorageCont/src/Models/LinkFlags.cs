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
    InCanBeEmpty = 1 << 9,
    OutCanBeEmpty = 1 << 10,
    PatchDisabled = 1 << 11,
    ManyToMany = 1 << 12,
    NotPersisted = 1 << 13,
    CreateUniqueIndexes = 1 << 14,
    NavigationTarget = 1 << 15,
}

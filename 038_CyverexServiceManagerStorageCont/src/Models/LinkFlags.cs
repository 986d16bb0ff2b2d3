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
    /// <summary>
    /// Named by the authority and agent link definitions (040, 004); the link service reads none of them yet.
    /// </summary>
    DeleteOnLeftdelete = 1 << 9,
    RightKeyIndex = 1 << 10,
    RequireEquals = 1 << 11,
    ReplaceForward = 1 << 12,
    AllowSelfLink = 1 << 13,
}

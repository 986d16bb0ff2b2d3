namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Because regular is 0, HasFlag(regular) is true for every value. Test for regular with equality.
/// </summary>
[Flags]
public enum historyRecordKind
{
    regular = 0x0,
    /// <summary>
    /// Kinds combine, for example correlated | reconciliation is 5.
    /// </summary>
    correlated = 0x1,
    generated = 0x2,
    reconciliation = 0x4,
    // Kinds the audit matchers test (091): a link change record, a record cut short at creation.
    Link = 0x8,
    truncatedOnCreation = 0x10,
    // Link change kinds the link backup (095) records and compares; each carries the Link flag.
    LinkAdded = Link | 0x20,
    LinkDeleted = Link | 0x40,
    LinkUndeleted = Link | 0x80
}

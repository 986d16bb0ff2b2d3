namespace Cyverex.ServiceManager.Storage.Contracts;

public enum TableTemplate
{
    /// <summary>
    /// Order matters if these values are stored as numbers.
    /// </summary>
    Raw,
    Base,
    PersistentEntity,
    DirectoryObject,
    PolyDirectoryObject,
    TemplateDirectoryObject,
    TemplatePolyDirectoryObject,
    // Named by the audit and backup storage initializers (091, 095).
    EntityRevision,
    ModelledObject
}

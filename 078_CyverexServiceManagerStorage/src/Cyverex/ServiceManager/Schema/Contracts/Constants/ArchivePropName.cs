/*
 * Property name constants for an archive database entry. They cover name, type, attach state,
 * size, version and owner, plus connection settings such as server, user, password, extra
 * parameters and SQL authentication.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class ArchivePropName
{
    public const string Name = "name";
    public const string DatabaseType = "databaseType";
    public const string Attached = "attached";
    public const string DatabaseSize = "databaseSize";
    public const string DatabaseVersion = "databaseVersion";
    public const string Owner = "owner";
    public const string Server = "server";
    public const string IsAzure = "isAzure";
    public const string User = "user";
    public const string Password = "password";
    public const string AdditionalParameters = "additionalParameters";
    public const string SqlAuthentication = "sqlAuthentication";
}

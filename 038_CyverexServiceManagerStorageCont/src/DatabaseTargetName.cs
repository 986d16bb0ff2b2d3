/*
 * Named string labels for the database target categories. They are compile-time constants, so each
 * value is copied into every calling assembly when it is built.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public static class DatabaseTargetName
{
    public const string ServerVersion = "Server version";
    public const string DatabaseSize = "Database size";
    public const string Sessions = "Sessions";
    public const string DatabaseSchema = "Database schema";
    public const string Other = "Other";
    public const string GenericCommand = "Generic command";
}
